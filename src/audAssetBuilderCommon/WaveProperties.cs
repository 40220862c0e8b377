namespace audAssetBuilderCommon
{
    /// <summary>
    /// The properties of one wave, as read from its properties file with XmlSerializer.
    /// </summary>
    public class WaveProperties
    {
        public SourceAsset SourceAsset;
        public BuiltAsset BuiltAsset;
    }

    public class SourceAsset
    {
        public string Name;
        public int NumberOfSamples;
        public bool Granular;
    }

    public class BuiltAsset
    {
        public int NumberOfSamplesPostResampling;
        // 101 is PCM; any other value is a compressed build.
        public int Compression;
    }
}
