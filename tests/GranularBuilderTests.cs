/*
 * Runs the granular builder end to end on small synthetic assets. Each test writes a WAVE file,
 * its properties XML and, when grains are given, a .grn grain list into a fresh temporary folder.
 * It then runs GranularBuilder and decodes the .GRANULARGRAINS or .GRANULARLOOPS output with
 * ReadFields, in the byte order the platform implies. A few tests call PlatformSpecific.FixEndian
 * and bwWaveFile directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using audAssetBuilderCommon;
using audGranularBuilder;
using Wavelib;
using Xunit;

namespace GranularBuilderTests
{
    public class GranularBuilderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder and
        /// never shares files. Dispose removes the folder with everything written into it.
        /// </summary>
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string m_WavePath;
        readonly string m_PropertiesPath;

        // Pitch bits of 1.0, 1.5 and 2.0, and of the 0.5 resample ratio.
        const long kPitch1 = 0x3f800000, kPitch15 = 0x3fc00000, kPitch2 = 0x40000000, kRatioHalf = 0x3f000000;

        public GranularBuilderTests()
        {
            Directory.CreateDirectory(m_Folder);
            m_WavePath = Path.Combine(m_Folder, "ASSET.WAV");
            m_PropertiesPath = Path.Combine(m_Folder, "ASSET.xml");
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        static void WriteWave(string path, short[] samples, ushort formatTag = 1, ushort bitsPerSample = 16)
        {
            using(BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 4 for WAVE, 26 for the fmt
                // chunk with its header, 8 plus 2 for the padded LIST chunk, 8 for the data
                // header, then two bytes per sample; 4000 samples give 8048.
                writer.Write(4 + 26 + 8 + 2 + 8 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // An 18-byte fmt body. The reader takes the format tag and, 12 bytes later, the
                // bit depth, then jumps to the chunk end past the trailing zero extension size.
                writer.Write(18);
                writer.Write(formatTag);
                writer.Write((ushort)1);
                writer.Write(16000);
                writer.Write(32000);
                writer.Write((ushort)2);
                writer.Write(bitsPerSample);
                writer.Write((ushort)0);
                // An odd-sized chunk the reader must skip, padded to a word.
                writer.Write(Encoding.ASCII.GetBytes("LIST"));
                // Size 1 makes the reader add one pad byte, so the two zero bytes written next are
                // exactly what it skips.
                writer.Write(1);
                writer.Write((short)0);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach(short sample in samples)
                {
                    writer.Write(sample);
                }
            }
        }

        // Writes ASSET.WAV, its properties and, unless grains is null, ASSET.grn.
        void WriteAsset(short[] samples, int sourceSamples, int compression, string[] grains, string loops = "")
        {
            WriteWave(m_WavePath, samples);
            File.WriteAllText(m_PropertiesPath, "<WaveProperties><SourceAsset><Name>ASSET</Name><NumberOfSamples>" + sourceSamples
                + "</NumberOfSamples><Granular>true</Granular></SourceAsset><BuiltAsset><NumberOfSamplesPostResampling>" + samples.Length
                + "</NumberOfSamplesPostResampling><Compression>" + compression + "</Compression></BuiltAsset></WaveProperties>");
            if(grains != null)
            {
                File.WriteAllText(Path.Combine(m_Folder, "ASSET.grn"), "<granularData>\n<grainData>\n"
                    + string.Concat(grains.Select(g => "<audGrainData>\n<startSample>" + g.Split(' ')[0] + "</startSample>\n<pitch>" + g.Split(' ')[1] + "</pitch>\n</audGrainData>\n"))
                    + "</grainData>\n<loopDefinitions>\n" + loops + "</loopDefinitions>\n</granularData>\n");
            }
        }

        // Zero except for three peaks: grains at 0, 1000 and 2000 see 3000, 32767 and 32767.
        static short[] PeakSamples()
        {
            short[] samples = new short[4000];
            samples[500] = -1200;
            samples[1100] = 3000;
            samples[2200] = short.MinValue;
            return samples;
        }

        static readonly string[] s_Grains = { "0 1.0", "2000 1.5", "4000 2.0" };

        string Build(string platform)
        {
            // Captures the builder's console messages so tests can assert on them; finally
            // restores the real writer even when Execute throws.
            StringWriter output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            try
            {
                new GranularBuilder(new string[] { platform, m_WavePath, m_PropertiesPath }).Execute();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        // Reads the file as consecutive fields of the given byte widths, repeated to its end.
        long[] ReadFields(string extension, bool bigEndian, params int[] widths)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(m_Folder, "ASSET" + extension));
            List<long> fields = new List<long>();
            for(int offset = 0; offset < bytes.Length; )
            {
                // Widths repeat by field count. With 4, 4, 2, 2 each grain record is 12 bytes, and
                // after three records the thirteenth field takes widths[0], so the trailing 4-byte
                // ratio is read too.
                int width = widths[fields.Count % widths.Length];
                long value = 0;
                for(int index = 0; index < width; ++index)
                {
                    // Big-endian reverses the byte index inside the field, so bytes 12 34 read as
                    // 0x1234 rather than 0x3412.
                    value |= (long)bytes[offset + (bigEndian ? width - 1 - index : index)] << (8 * index);
                }
                fields.Add(value);
                offset += width;
            }
            return fields.ToArray();
        }

        [Theory]
        [InlineData("PC", false)]
        [InlineData("X360", true)]
        public void GrnBecomesLoopDefinitions(string platform, bool bigEndian)
        {
            WriteAsset(PeakSamples(), 8000, 101, s_Grains,
                "<audLoopDefinition>\n<playbackOrder>Random</playbackOrder>\n<submixIdentifier>a</submixIdentifier>\n<validGrains>\n<int>2</int>\n<int>0</int>\n</validGrains>\n</audLoopDefinition>\n"
                + "<audLoopDefinition>\n<playbackOrder>Mixed</playbackOrder>\n<submixIdentifier>b</submixIdentifier>\n<validGrains>\n<int>1</int>\n</validGrains>\n</audLoopDefinition>\n");

            Build(platform);

            // All fields are four bytes. The array starts with a count of two loops. Each loop
            // then has a playback-order value (1 for Random, 4 for Mixed), its grain count, a
            // value that differs between the two submix identifiers, and the grain indices in
            // listed order, so 2 then 0 stay unsorted.
            Assert.Equal(new long[] { 2, 1, 2, 0xca2e9442, 2, 0, 4, 1, 0xdb819b, 1 }, ReadFields(".GRANULARLOOPS", bigEndian, 4));
        }

        [Fact]
        public void PcPacketsHoldScaledOffsetsPitchAndPeaks()
        {
            WriteAsset(PeakSamples(), 8000, 101, s_Grains);

            // Building 8000 source samples down to 4000 gives a ratio of 0.5. Grain starts 0, 2000
            // and 4000 are therefore written as 0, 1000 and 2000, and the ratio's bits close the
            // file.
            Assert.Contains("Adjusting grain sample rate by 0.5", Build("PC"));

            Assert.Equal(new long[] {
                0, kPitch1, 3000, 22844,
                1000, kPitch15, 32767, 22844,
                2000, kPitch2, 32767, 22844,
                kRatioHalf }, ReadFields(".GRANULARGRAINS", false, 4, 4, 2, 2));

            // On a comma-decimal machine the dotted pitches still read the same, and a lone grain
            // measures its own window: samples 1000 to 1255 hold the peak of 3000.
            WriteAsset(PeakSamples(), 8000, 101, new string[] { "2000 1.5" });
            CultureInfo previous = CultureInfo.CurrentCulture;
            // German formatting uses a comma as decimal separator, so expecting kPitch15 checks
            // that the dotted pitch is parsed independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Build("PC");
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }

            Assert.Equal(new long[] { 1000, kPitch15, 3000, 3000, kRatioHalf }, ReadFields(".GRANULARGRAINS", false, 4, 4, 2, 2));
        }

        [Theory]
        [InlineData("PS3", 101, new long[] { 0, 0, 0, 0, 0, 0 }, new int[] { 4, 4, 4, 4, 2, 2 })]
        [InlineData("Xbox 360", 101, new long[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }, new int[] { 4, 4, 4, 2, 2, 2, 2 })]
        [InlineData("xbox360", 2, new long[] { 0, 0, 1, 0, 0, 2, 2048, 1, 2 }, new int[] { 4, 4, 4, 2, 2, 2, 2 })]
        public void BigEndianPacketsCarrySeekFields(string platform, int compression, long[] seekFields, int[] widths)
        {
            WriteAsset(PeakSamples(), 8000, compression, s_Grains);
            // Compression 101 is PCM; any other value also gets an ASSET.xma written beside the
            // wave.
            if(compression != 101)
            {
                // Four XMA packets of four 512-sample frames each, none skipped.
                short[] xma = new short[4 * 1024];
                for(int packet = 0; packet < 4; ++packet)
                {
                    // Sets the first sample of each 1024-sample, 2048-byte packet; 2048 reappears
                    // among the expected seek fields.
                    xma[packet * 1024] = 4 << 2;
                }
                WriteWave(Path.Combine(m_Folder, "ASSET.xma"), xma, 0x166);
            }

            Build(platform);

            // seekFields lists three grains' extra fields back to back. seekCount, two for PS3 and
            // three for Xbox 360, is each grain's share, spliced between its pitch and its two
            // trailing 2-byte fields.
            int seekCount = seekFields.Length / 3;
            long[] expected = new long[] { 0, kPitch1 }.Concat(seekFields.Take(seekCount)).Concat(new long[] { 3000, 22844 })
                .Concat(new long[] { 1000, kPitch15 }).Concat(seekFields.Skip(seekCount).Take(seekCount)).Concat(new long[] { 32767, 22844 })
                .Concat(new long[] { 2000, kPitch2 }).Concat(seekFields.Skip(2 * seekCount)).Concat(new long[] { 32767, 22844 })
                .Concat(new long[] { kRatioHalf }).ToArray();
            Assert.Equal(expected, ReadFields(".GRANULARGRAINS", true, widths));
        }

        [Fact]
        public void Ps3CompressedSeekDataRunsToTheNextGrain()
        {
            WriteAsset(new short[8000], 8000, 2, new string[] { "0 1.0", "1000 1.0", "3000 1.0", "6000 1.0" });
            // Ten frames whose entries are 100 to 109, stored big-endian.
            File.WriteAllBytes(Path.Combine(m_Folder, "ASSET.SEEKTABLE"), Enumerable.Range(100, 10).SelectMany(entry => new byte[] { 0, (byte)entry }).ToArray());

            Build("PS3");

            long[] fields = ReadFields(".GRANULARGRAINS", true, 4, 4, 4, 4, 2, 2);
            // Takes the third and fourth fields of each 20-byte record. Each is a running total of
            // the seek entries: 201 = 100 + 101, 303 adds 102, 510 is 100 through 104, and 615
            // adds 105.
            Assert.Equal(new long[] { 0, 201, 0, 303, 201, 615, 510, 615 }, Enumerable.Range(0, 4).SelectMany(grain => fields.Skip(grain * 6 + 2).Take(2)));
        }

        [Fact]
        public void GranularAssetWithoutGrnExitsWithError()
        {
            // Passing null grains leaves out ASSET.grn while the properties still mark the asset
            // granular.
            WriteAsset(PeakSamples(), 8000, 101, null);
            string eventLogFolder = Path.Combine(m_Folder, "events");
            // Sends Mono's event log to local files under the test folder, so the logged failure
            // can be read back below.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
            StringWriter error = new StringWriter();
            TextWriter previous = Console.Error;
            Console.SetError(error);
            try
            {
                // Runs the program's entry point so the exit code, standard error and event log
                // are produced as in a real run.
                typeof(GranularBuilder).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "PC", m_WavePath, m_PropertiesPath } });
                Assert.Equal(-1, Environment.ExitCode);
            }
            finally
            {
                Console.SetError(previous);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                // Resets the exit code so the expected -1 does not become the test runner's own.
                Environment.ExitCode = 0;
            }

            Assert.Contains("File ASSET marked as granular but no .grn file found!", error.ToString());
            Assert.Contains("GranularBuilder: PC " + m_WavePath, File.ReadAllText(Directory.GetFiles(eventLogFolder, "*.log", SearchOption.AllDirectories).Single()));
        }

        [Theory]
        [InlineData("PC", false)]
        [InlineData("ps3", true)]
        [InlineData("XBOX 360", true)]
        [InlineData("x360", true)]
        [InlineData("Xbox360", true)]
        public void FixEndianSwapsForBigEndianPlatformsOnly(string platform, bool swapped)
        {
            // Matching ignores case, so "XBOX 360" matches "Xbox 360" and "Xbox360" matches
            // "XBOX360"; PC leaves both values unchanged.
            Assert.Equal(swapped ? 0x78563412u : 0x12345678u, PlatformSpecific.FixEndian(0x12345678u, platform));
            Assert.Equal(swapped ? (ushort)0x3412 : (ushort)0x1234, PlatformSpecific.FixEndian((ushort)0x1234, platform));
        }

        [Theory]
        [InlineData(3, 16)]
        [InlineData(1, 8)]
        public void WaveFileRefusesAnythingButSixteenBitPcm(ushort formatTag, ushort bitsPerSample)
        {
            // Format 3 with 16 bits fails only the format check, and PCM at 8 bits fails only the
            // bit-depth check; either must throw naming the file.
            WriteWave(m_WavePath, new short[16], formatTag, bitsPerSample);

            Exception refusal = Assert.ThrowsAny<Exception>(() => new bwWaveFile(m_WavePath, true));
            Assert.Contains(m_WavePath, refusal.Message);
        }

        [Fact]
        public void GrainCrossingTheEndIsWrittenAndEndsThePackets()
        {
            WriteAsset(PeakSamples(), 4000, 101, new string[] { "0 1.0", "1000 1.0", "3700 1.0", "3800 1.0" });

            Assert.Contains("Clamping final grain to 2", Build("PC"));

            long[] fields = ReadFields(".GRANULARGRAINS", false, 4, 4, 2, 2);
            // Three 12-byte grains plus the ratio make 13 fields. Field 8, the third record's
            // start, is 3700, so the grain at 3800 is the one left out.
            Assert.Equal(3 * 4 + 1, fields.Length);
            Assert.Equal(3700, fields[8]);
        }
    }
}
