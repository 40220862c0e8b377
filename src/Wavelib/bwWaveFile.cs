using System;
using System.IO;
using System.Text;

namespace Wavelib
{
    /// <summary>
    /// A RIFF WAVE file, read whole. Only the format check and the data chunk's bytes are kept.
    /// </summary>
    public class bwWaveFile
    {
        public string FileName;
        public bwDataChunk Data = new bwDataChunk();

        public bwWaveFile(string fileName, bool pcmOnly)
        {
            FileName = fileName;

            using(BinaryReader reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
            {
                // Skip the RIFF header: its id, size and WAVE form type.
                reader.ReadBytes(12);

                ushort formatTag = 0;
                ushort bitsPerSample = 0;

                // Walk the chunks, skipping any we don't need. Chunks are word-aligned.
                while(reader.BaseStream.Length - reader.BaseStream.Position >= 8)
                {
                    string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    uint chunkSize = reader.ReadUInt32();
                    long chunkEnd = reader.BaseStream.Position + chunkSize + (chunkSize & 1);

                    if(chunkId == "fmt ")
                    {
                        formatTag = reader.ReadUInt16();
                        reader.BaseStream.Seek(12, SeekOrigin.Current);
                        bitsPerSample = reader.ReadUInt16();
                    }
                    else if(chunkId == "data")
                    {
                        Data.RawData = reader.ReadBytes((int)chunkSize);
                    }
                    reader.BaseStream.Position = chunkEnd;
                }

                if(pcmOnly && (formatTag != 1 || bitsPerSample != 16))
                {
                    throw new Exception(fileName + " is not 16-bit PCM (format " + formatTag + ", " + bitsPerSample + " bits)");
                }
            }
        }
    }

    public class bwDataChunk
    {
        public byte[] RawData;
    }
}
