using System;
using System.IO;
using System.Xml.Serialization;
using Wavelib;

namespace audAssetBuilderCommon
{
    /// <summary>
    /// Base of a wave build step. The command line names the platform, the built wave and its
    /// properties file; Execute loads both and hands over to Run.
    /// </summary>
    public abstract class WaveBuildBase
    {
        string[] m_Args;

        public string Platform;
        public bwWaveFile WaveFile;
        public WaveProperties WaveProperties;
        // Always ends in a directory separator, so callers can append a file name.
        public string OutputDirectory;

        public WaveBuildBase(string[] args)
        {
            if(args.Length != 3)
            {
                throw new Exception("Usage: GranularBuilder <platform> <wave file> <wave properties file>");
            }
            m_Args = args;
        }

        public void Execute()
        {
            Platform = m_Args[0];

            // The built wave is scanned as 16-bit PCM samples, so nothing else is accepted.
            WaveFile = new bwWaveFile(m_Args[1], true);

            using(FileStream propertiesStream = new FileStream(m_Args[2], FileMode.Open, FileAccess.Read))
            {
                WaveProperties = (WaveProperties)new XmlSerializer(typeof(WaveProperties)).Deserialize(propertiesStream);
            }

            // Output sits beside the wave, where the later steps look for it.
            OutputDirectory = Path.GetDirectoryName(Path.GetFullPath(m_Args[1])) + Path.DirectorySeparatorChar;

            Run();
        }

        public abstract void Run();
    }
}
