using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;
using Wavelib;

namespace audGranularBuilder
{
    public class GranularBuilder : WaveBuildBase
    {
        enum GranularDataType
        {
            GrainOffsets,
            LoopData,
            PitchValues,
        }

        enum LoopTypes
        {
            LOOPTYPE_SEQUENTIAL,
            LOOPTYPE_RANDOM,
            LOOPTYPE_WALK,
            LOOPTYPE_REVERSE,
            LOOPTYPE_MIXED,
        }

        /// <summary>
        /// Lets a float's IEEE bit pattern be read back as a uint without conversion, so pitch
        /// values can be written and endian-swapped as raw 32-bit words.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        struct float_union
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public float pitchFloat;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public uint pitchUInt;
        };      

        public GranularBuilder(string[] args) : base(args) { }
 
        public override void Run()
        {     
            ExtractGranularData();
        } // Run

        /// <summary>
        /// Rewrites the .GRANULARGRAINS file in place as one packet per grain, followed by a single
        /// trailing 32-bit word. Every packet ends with two ushort peak levels. Before the peaks,
        /// PS3 writes offset, pitch and two seek uints; Xbox 360 writes offset, pitch, a uint, and
        /// two ushorts; other platforms write only offset and pitch.
        /// </summary>
        void GenerateFinalPackets()
        {
            // Platform names are compared case-insensitively, and three spellings count as Xbox
            // 360.
            bool isXbox360 = (String.Compare(this.Platform, "Xbox 360", true) == 0) || (String.Compare(this.Platform, "X360", true) == 0) || (String.Compare(this.Platform, "XBOX360", true) == 0);
            bool isPlatformPS3 = (String.Compare(this.Platform, "PS3", true) == 0);

            // Now that we're done computing the indexed start offsets, let's extract all the important data from the .GRANULARGRAINS
            // file, and generate platform specific packets in our final data file.
            string grainGrainFilename = WaveFile.FileName.Replace(".WAV", ".GRANULARGRAINS");

            // Only do this if we find the .GRANULARGRAINS file exists. If not, this file is not granular.
            if(System.IO.File.Exists(grainGrainFilename))
            {   
                // Adjust grain sample rates for builts that are no longer the native sample rate
                float adjustedGrainRatio = (float)WaveProperties.BuiltAsset.NumberOfSamplesPostResampling / (float)WaveProperties.SourceAsset.NumberOfSamples;
                // The ratio maps source sample offsets onto the resampled build. For example,
                // 48000 source samples built to 24000 gives 0.5, so offset 1000 becomes 500.
                Console.Out.WriteLine("Adjusting grain sample rate by " + adjustedGrainRatio);

                // Get any extra information needed about this built. We'll need to query seek table info and/or xma skip info.
				bwWaveFile xmaWaveFile = null;
				// String.Replace is case-sensitive, so only an upper-case ".WAV" extension is
				// swapped for the sibling file name.
				string xmaFileName = WaveFile.FileName.Replace(".WAV", ".xma");
                if(isXbox360 && File.Exists(xmaFileName))
                {
                    xmaWaveFile = new bwWaveFile(xmaFileName, false);               
                }
               
                // Used to read from the .GRANULARGRAINS file. This file has several truths about grains indexed in it.
                FileStream grainGrainFileStream = new FileStream(grainGrainFilename, FileMode.Open, FileAccess.Read);
                // The input is pairs of 32-bit words: a start sample, then the pitch's IEEE bits.
                // BinaryReader reads little-endian, matching the unswapped BitConverter bytes
                // written by ExtractGranularData.
                BinaryReader grainGrainReader = new BinaryReader(grainGrainFileStream);

                // Arrays to contain the extracted grain information from the .GRANULARGRAINS file.
                ArrayList sampleOffsetArrayList = new ArrayList();
                ArrayList pitchValueArrayList = new ArrayList();
                
                // Extract the grain information, which is assumed to be in its final form offsets and pitch values at that offset.
                for(int grainIndex = 0; grainIndex < grainGrainReader.BaseStream.Length / 4; )
                {
                    // grainIndex counts 32-bit words, so it advances by 2 per grain.
                    uint sampleOffset = grainGrainReader.ReadUInt32();
                    // The offset is scaled and truncated here, so every later step works in
                    // post-resampling samples.
                    sampleOffset = (uint)((float)sampleOffset * adjustedGrainRatio);
                    uint pitchValueIEEE = grainGrainReader.ReadUInt32();

                    sampleOffsetArrayList.Add(sampleOffset);
                    pitchValueArrayList.Add(pitchValueIEEE);
                    grainIndex += 2;
                }

                grainGrainFileStream.Close();
                grainGrainReader.Close();

                // Used to write the final platform specific, generated data back to the .GRANULARGRAINS file.
                FileStream granularBuildFileStream = new FileStream(grainGrainFilename, FileMode.Truncate, FileAccess.Write);
                BinaryWriter granularBuildWriter = new BinaryWriter(granularBuildFileStream);

                // Extract the seek table for this .WAV if we are targeting PS3.
                List<ushort> seekTable = null;

                if(isPlatformPS3)
                {
                    string seekTableFilename = WaveFile.FileName.Replace(".WAV", ".SEEKTABLE");

                    if(File.Exists(seekTableFilename))
                    {
                        // Entries are endian-corrected as they are read and are later summed per
                        // 1152-sample frame by ComputeFrameOffsetFromSamples.
                        seekTable = new List<ushort>();

                        // We can simply read the seek table for how many packets we need to skip.
                        FileStream seekTableFileStream = new FileStream(seekTableFilename, FileMode.Open, FileAccess.Read);
                        BinaryReader seekTableReader = new BinaryReader(seekTableFileStream);

                        while(seekTableReader.BaseStream.Position < seekTableReader.BaseStream.Length)
                        {
                            seekTable.Add(PlatformSpecific.FixEndian(seekTableReader.ReadUInt16(), this.Platform));
                        }
 
                        seekTableReader.Close();
                        seekTableFileStream.Close();
                    }
                }

                ArrayList currentWindowRMSArray = new ArrayList();
                ArrayList smoothedWindowRMSArray = new ArrayList();

                // Compute the current window's RMS peak
                for(int sampleOffsetArrayListIndex = 0; sampleOffsetArrayListIndex < sampleOffsetArrayList.Count; ++sampleOffsetArrayListIndex)
                {
                    int currentGrainStartIndex = sampleOffsetArrayListIndex;
                    int nextGrainStartIndex = sampleOffsetArrayListIndex + 1;

                    // The last grain has no following grain to bound its window, so it reuses the
                    // previous grain's peak. A lone grain has no previous peak, so its window runs
                    // to 256 samples past its own start, the bound the packets give it.
                    if(nextGrainStartIndex >= sampleOffsetArrayList.Count)
                    {
                        if(currentWindowRMSArray.Count > 0)
                        {
                            currentWindowRMSArray.Add(currentWindowRMSArray[currentWindowRMSArray.Count - 1]);
                            continue;
                        }
                        nextGrainStartIndex = currentGrainStartIndex;
                    }

                    // Start all values at the absolute minimum.
                    ushort currentSampleValue = 0;

                    // Sample offsets become byte offsets at 2 bytes per sample. The window runs
                    // from this grain's start to 256 samples past the next grain's start. For
                    // example, grains at 1000 and 1500 scan bytes 2000 up to 3510.
                    int byteOffsetIntoRMSWindow = ((int)(uint)sampleOffsetArrayList[currentGrainStartIndex] * 2);
                    for(; byteOffsetIntoRMSWindow < (int)(((uint)sampleOffsetArrayList[nextGrainStartIndex] + 256) * 2); byteOffsetIntoRMSWindow += 2)
                    {                        
                        // Windows that run past the end of the data are cut off silently instead
                        // of reading out of range.
                        if(byteOffsetIntoRMSWindow < WaveFile.Data.RawData.Length)
                        {
                            // Convert the current sample value to an unsigned 16 bit value.
                            short signedSampleValue = BitConverter.ToInt16(WaveFile.Data.RawData, byteOffsetIntoRMSWindow);

                            // Unsigned shorts have no guaranteed magnitude. Normalize this value.
                            ushort magnitizedSampleValue;

                            // Math.Abs(short.MinValue) throws OverflowException, so that one value
                            // is mapped to short.MaxValue.
                            if(signedSampleValue != short.MinValue)
                            {
                                magnitizedSampleValue = ((ushort)System.Math.Abs(signedSampleValue));
                            }
                            else
                            {
                                magnitizedSampleValue = (ushort)short.MaxValue;
                            }

                            // This keeps the largest magnitude in the window, not a root mean
                            // square.
                            currentSampleValue = System.Math.Max(currentSampleValue, magnitizedSampleValue);
                        }
                    }

                    // Store the current sample value at the first index of this window.
                    currentWindowRMSArray.Add(currentSampleValue);
                }

                // Extended range based RMS smoothing.
                for(int currentWindowRMSArrayIndex = 0; currentWindowRMSArrayIndex < sampleOffsetArrayList.Count; ++currentWindowRMSArrayIndex)
                {
                    // Each smoothed value averages up to 21 window peaks centred on this grain.
                    // Near the ends fewer are averaged; for example, index 3 averages indices 0 to
                    // 13, which is 14 windows.
                    int rmsStart = currentWindowRMSArrayIndex - 10;
                    int rmsEnd = currentWindowRMSArrayIndex + 10;

                    uint totalValue = 0;
                    uint totalWindows = 0;

                    for(int currentRMSIndex = rmsStart; currentRMSIndex <= rmsEnd; ++currentRMSIndex)
                    {
                        if(currentRMSIndex >= 0 && currentRMSIndex < currentWindowRMSArray.Count)
                        {
                            totalValue += (ushort)currentWindowRMSArray[currentRMSIndex];
                            totalWindows += 1;
                        }
                    }

                    // totalWindows is at least 1, because the window at this same index always
                    // exists.
                    smoothedWindowRMSArray.Add((ushort)((float)totalValue / (float)totalWindows));
                }

                // The flag is only checked in the loop condition, so the grain that first crosses
                // the end of the built samples is still written, and then the loop stops.
                bool maxGrainsFound = false;
                // Write final grain packets.
                for(int sampleOffsetArrayListIndex = 0; (sampleOffsetArrayListIndex < sampleOffsetArrayList.Count) && (maxGrainsFound == false); ++sampleOffsetArrayListIndex)
                {
                    // The last grain pairs with itself, so its end bound is its own start plus
                    // 256.
                    int nextGrainIndex = sampleOffsetArrayListIndex + 1;
                    if(nextGrainIndex >= sampleOffsetArrayList.Count)
                    {
                        nextGrainIndex = sampleOffsetArrayListIndex;
                    }

                    if(isXbox360)
                    {
                        // Do nothing.
                    }
                    else
                    {
                        // On other platforms we don't need to preamble the packet with anything.
                        // Just write the start offsets and pitch values.
                        int frameStartSample = (int)((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex]);
                        int frameEndSample = (int)((uint)sampleOffsetArrayList[nextGrainIndex] + 256);

                        // PS3's packet lengths include the priming frame, whereas other platforms don't.
                        // Need to nudge these values forward one frame such that indexes work against the decoded packet including priming frame.
                        if(isPlatformPS3)
                        {
                            // The offsets are shifted by one 1152-sample frame plus 16 samples so
                            // that they index the decoded data including the priming frame.
                            uint kPS3FrameSampleCount = 1152;

                            frameStartSample += (int)kPS3FrameSampleCount + 16;
                            frameEndSample += (int)kPS3FrameSampleCount + 16;

                            // Ensure we don't clamp past the max samples resolved post-resampling.
                            if(frameStartSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling + kPS3FrameSampleCount ||
                                frameEndSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling + kPS3FrameSampleCount)
                            {
                                Console.Out.WriteLine("Clamping final grain to " + sampleOffsetArrayListIndex);
                                maxGrainsFound = true;
                                // Grains should be left as is, the engine will discard the packets when start offset > 0
                            }
                        }
                        else
                        {
                            // Ensure we don't clamp past the max samples resolved post-resampling.
                            if(frameStartSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling ||
                                frameEndSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling)
                            {
                                Console.Out.WriteLine("Clamping final grain to " + sampleOffsetArrayListIndex);
                                maxGrainsFound = true;
                                // Grains should be left as is, the engine will discard the packets when start offset > 0
                            }
                        }

                        // The unshifted offset is written; the shifted values are used only for
                        // the end-of-data test.
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex], this.Platform)));                            
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)pitchValueArrayList[sampleOffsetArrayListIndex], this.Platform)));

                        // Write out our seek data.
                        if(isPlatformPS3)
                        {
                            // Compression code 101 is marked as PCM in this code.
                            if(WaveProperties.BuiltAsset.Compression == 101 /* PCM*/)
                            {
                                // PCM is always seekable, we can simply write zeroed out values when packets are partially built.
                                granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)0, this.Platform)));
                                granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)0, this.Platform)));
                            }
                            else
                            {                            
                                if(seekTable == null)
                                {
                                    throw new Exception("Attempting to build granular data for " + WaveProperties.SourceAsset.Name + " but no seek table exists yet!");
                                }

                                // The seek data is the summed seek-table entries before the
                                // grain's start frame.
                                uint frameOffset = ComputeFrameOffsetFromSamples(seekTable, (uint)sampleOffsetArrayList[sampleOffsetArrayListIndex]);
                                granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(frameOffset, this.Platform)));

                                // The second value is measured at the grain's end, the same bound
                                // as frameEndSample: the next grain's start plus 256, shifted by
                                // the priming frame and 16 samples.
                                uint frameAndSkipCount = ComputeFrameOffsetFromSamples(seekTable, (uint)sampleOffsetArrayList[nextGrainIndex] + 1152 + 16 + 256);
                                granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(frameAndSkipCount, this.Platform)));                            
                            }
                        }
                    }

                    // The zero fields give PCM on Xbox 360 the same layout as XMA packets: two
                    // uints, one uint, and two ushorts.
                    if(isXbox360 && (WaveProperties.BuiltAsset.Compression == 101 /* PCM */))
                    {
                        // Grains should be left as is, the engine will discard the packets when start offset > 0
                        int frameStartSample = (int)((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex]);
                        int frameEndSample = (int)((uint)sampleOffsetArrayList[nextGrainIndex] + 256);
                        if(frameStartSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling ||
                            frameEndSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling)
                        {
                            Console.Out.WriteLine("Clamping final grain to " + sampleOffsetArrayListIndex);
                            maxGrainsFound = true;
                        }

                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex], this.Platform)));                            
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)pitchValueArrayList[sampleOffsetArrayListIndex], this.Platform)));
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)0, this.Platform)));
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)0, this.Platform)));
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)0, this.Platform)));
                    }
                    else if(isXbox360) 
                    {
                        if(xmaWaveFile == null)
                        {
                            throw new Exception("Attempting to build granular data for " + WaveProperties.SourceAsset.Name + " but no .xma file exists yet!");
                        }

                        // Write the packet preamble. This is the starting sample offset for the grain.
                        // However, we have redunant data in our .GRANULARGRAINS because we start the
                        // for loop from 0. This is just more clear and less revising of this file.

                        // Grab the frame offset values based on our sample offsets.
                        int frameStartSample = (int)((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex] + 256);
                        // The XMA window starts 256 samples in. It ends 384 + 256 samples past the
                        // next grain's start.
                        int frameEndSample = (int)((uint)sampleOffsetArrayList[nextGrainIndex] + 384 + 256);

                        // Ensure we don't clamp past the max samples resolved post-resampling.
                        if(frameStartSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling ||
                            frameEndSample >= WaveProperties.BuiltAsset.NumberOfSamplesPostResampling)
                        {
                            Console.Out.WriteLine("Clamping final grain to " + sampleOffsetArrayListIndex);
                            maxGrainsFound = true;
                            // Grains should be left as is, the engine will discard the packets when start offset > 0
                        }

                        // Compute how many bytes of the XMA file we need to skip!
                        int currentByteSkipAmount = 0;
                        int currentSkippedSamples = 0;
                        int endByteSkipAmount = 0;
                        int endSkippedSamples = 0;
                        int additionalSkipAmount = 0;

                        if(xmaWaveFile != null)
                        {
                            // Each call returns the byte offset of the XMA packet holding the
                            // target sample, and through out gives the samples that come before
                            // that packet.
                            currentByteSkipAmount = ComputeBytesToSkip(xmaWaveFile.Data.RawData, xmaWaveFile.Data.RawData.Length, frameStartSample, out currentSkippedSamples);
                            endByteSkipAmount = ComputeBytesToSkip(xmaWaveFile.Data.RawData, xmaWaveFile.Data.RawData.Length, frameEndSample, out endSkippedSamples);

                            // The compiler has an extra packet in the beginning.
                            additionalSkipAmount += (2048 * 1);
                        }

                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)sampleOffsetArrayList[sampleOffsetArrayListIndex], this.Platform)));                            
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)pitchValueArrayList[sampleOffsetArrayListIndex], this.Platform)));
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)currentSkippedSamples, this.Platform)));
                        // Byte offsets are written as 2048-byte packet indexes in 16-bit fields.
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)(currentByteSkipAmount / 2048), this.Platform)));
                        granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)((endByteSkipAmount + additionalSkipAmount) / 2048), this.Platform)));
                    }

                    // Every platform ends its packet with the window peak, then the smoothed peak.
                    granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)currentWindowRMSArray[sampleOffsetArrayListIndex], this.Platform)));                            
                    granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((ushort)smoothedWindowRMSArray[sampleOffsetArrayListIndex], this.Platform)));                            
                }

                // Write in 2.0 event information
                float_union finalPitchValue;
                finalPitchValue.pitchUInt = 0; // This is so we can silence a warning about having un-initialized data. It is overwritten when we assign our float version to it.
                finalPitchValue.pitchFloat = adjustedGrainRatio; 
                // One trailing word after all packets holds the resample ratio's float bits.
                granularBuildWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(finalPitchValue.pitchUInt, this.Platform)));    // 2.0 pitch value        

                // Close out the file!
                granularBuildWriter.Close();
                granularBuildFileStream.Close();           
            }
            else
            {                                                                                               
                // If the SourceAsset is marked as granular, and we do not have a .GRANULARGRAINS file, we should monopolise the build process until we have one.
                if(WaveProperties.SourceAsset.Granular)
                {
                    // Non-granular assets without grains are skipped; granular ones fail the
                    // build.
                    throw new Exception("File " + WaveProperties.SourceAsset.Name + " marked as granular but no .GRANULARGRAIN file found!");
                }
            }
        }

        /// <summary>
        /// Walks 2048-byte XMA packets from the start of the buffer. Each header gives frames of
        /// 512 samples each, and a skip count that advances by count + 1 packets. For example, with
        /// 4 frames and a skip of 0 per packet, a target of 5000 returns 4096 bytes with
        /// samplesSkipped 4096. If the target is never passed, the byte total reached at or past
        /// the buffer end is returned.
        /// </summary>
        int ComputeBytesToSkip(byte[] buffer, int bufferLengthBytes, int samplesToSkip, out int samplesSkipped)
        {
            // Assume no skip amount. Skip amount should be promoted to even packets.
            int skipAmount = 0;
            int skippedSamples = 0;

            // Start at the beginning of our stream.
            samplesSkipped = 0;

            // Consume entire stream.
            while(skipAmount < bufferLengthBytes)
            {
                // Read the packet header as a uint32 (4 bytes).
                uint rawSamples = BitConverter.ToUInt32(buffer, skipAmount);

                // Split the uint32 into bytes so we can look at each one.
                byte[] rawSampleBytes = BitConverter.GetBytes(rawSamples);

                int frameCount = GetXmaPacketFrameCount(rawSampleBytes);
                int skipCount = GetXmaPacketSkipCount(rawSampleBytes) + 1;                

                // The out value lags by one packet, so it holds the samples before the packet that
                // is returned.
                samplesSkipped = skippedSamples;
                skippedSamples += frameCount * 512;

                // Count up the values on the current frame only, add to our skip total.
                if(skippedSamples > samplesToSkip)
                {                                                      
                    return skipAmount;
                }

                skipAmount += skipCount * 2048;
            }

            // Return the amount of bytes we need to skip to satisfy the number of samples in samplesToSkip.
            return skipAmount;
        }

        int GetXmaPacketFrameCount(byte[] pPacket)
        {
            // The frame count is the top six bits of the first header byte.
            return (pPacket[0] >> 2);
        }

        int GetXmaPacketSkipCount(byte[] pPacket)
        {
            // The skip count is the fourth header byte.
            return (pPacket[3]);
        }

        /// <summary>
        /// Sums seek-table entries for every whole 1152-sample frame before sampleOffset, capped at
        /// the table length. For example, 3000 gives 2 frames, so the first two entries are summed.
        /// </summary>
        uint ComputeFrameOffsetFromSamples(List<ushort> seekTable, uint sampleOffset)
        {
            // At this point simply use precision packing as there is no accurate way to determine frame indexes.
            uint frameOffset = sampleOffset / 1152;
           
            uint seekOffset = 0;

            for(int frameIndex = 0; frameIndex < (int)Math.Min((long)frameOffset, seekTable.Count); ++frameIndex)
            {
                seekOffset += seekTable[frameIndex];
            }


            return seekOffset;
        }

        /// <summary>
        /// Parses the .grn file line by line, writes .GRANULARGRAINS and .GRANULARLOOPS to
        /// OutputDirectory, and then always runs GenerateFinalPackets.
        /// </summary>
        void ExtractGranularData()
        {
            // We first must ensure we have a .grn file to operate on.
            string grainFilename = WaveFile.FileName.Replace(".WAV", ".grn");
            
            // Used for Xml parsing.
            bool insideGrainData = false;
            bool insideLoopDefinition = false;

            // Open the grains file to start looking at grain index offsets.
            if(File.Exists(grainFilename))
            {
                // Used for buffering the un-altered grains file.
                StreamReader grainFileReader = new StreamReader(grainFilename);
                string grainLine = null;

                // One the way to final indexed grains in our own format, we store all indexes in this list.
                List<audGrainData> grainOffsetList = new List<audGrainData>();
                List<audLoopDefinition> loopDefinitionList = new List<audLoopDefinition>();

                // Used for containing grains during our list creation process.
                uint currentStartSample = 0;
                audLoopDefinition loopDefinition = new audLoopDefinition();

                // Iterate all lines contained in the grain file (Which is a .NET friendly version of XML).
                while((grainLine = grainFileReader.ReadLine()) != null)
                {
                    // Discover whether we have found the sectuion with Pitch<-->StartSample relationships.
                    if(grainLine.Contains("<grainData>") == true)
                    {   
                        insideGrainData = true;
                    }
                    else if(grainLine.Contains("</grainData>") == true)
                    {
                        insideGrainData = false;
                    }

                    // Discover whether we have found the section with loop definitions.
                    if(grainLine.Contains("<loopDefinitions>") == true)
                    {   
                        insideLoopDefinition = true;
                    }
                    else if(grainLine.Contains("</loopDefinitions>") == true)
                    {
                        insideLoopDefinition = false;
                    }
                    else
                    {
                        // Now that we've come across a section we are interested in, actually look at a line and determine how we interpret it.
                        // If we are inside a grain definition section, we are insterested in looking for two items, <startSample> and <pitch>.
                        // If we find <startSample> we update our internal state, and then read later next line exceptionally carefully to find
                        // the <pitch> value. If <pitch> is found while we are processing the same range, we create a new grain instance and 
                        // save it off and continue working.
                        if(insideGrainData == true)
                        {
                            // Spaces are stripped before conversion. A malformed number makes
                            // Convert throw and stops the build.
                            if(grainLine.Contains("<startSample>") == true)
                            {
                                grainLine = grainLine.Replace("<startSample>", "");
                                grainLine = grainLine.Replace("</startSample>", "");
                                grainLine = grainLine.Replace(" ","");

                                currentStartSample = Convert.ToUInt32(grainLine);
                            }
                            else if(grainLine.Contains("<pitch>") == true)
                            {
                                grainLine = grainLine.Replace("<pitch>", "");
                                grainLine = grainLine.Replace("</pitch>", "");
                                grainLine = grainLine.Replace(" ","");

                                // The .grn file always writes pitches with a dot, whatever the build machine's culture.
                                float pitch = Convert.ToSingle(grainLine, System.Globalization.CultureInfo.InvariantCulture);

                                audGrainData grainData = new audGrainData();
                                grainData.startSample = currentStartSample;
                                grainData.pitch = pitch;

                                grainOffsetList.Add(grainData);
                            }
                        }
                        else if(insideLoopDefinition == true)
                        {
                            if(grainLine.Contains("<audLoopDefinition>") == true)
                            {
                                // A fresh definition per opening tag stops grain lists from
                                // carrying over between loops.
                                loopDefinition = new audLoopDefinition();
                            }
                            else if(grainLine.Contains("<int>") == true)
                            {
                                grainLine = grainLine.Replace("<int>", "");
                                grainLine = grainLine.Replace("</int>", "");
                                grainLine = grainLine.Replace(" ","");

                                // A list of grains that are valid to be played when looping back to the start of
                                // the loop. These are all offots into the grain array contained above.
                                loopDefinition.validGrains.Add(Convert.ToInt32(grainLine));
                            }
                            else if(grainLine.Contains("<submixIdentifier>") == true)
                            {
                                grainLine = grainLine.Replace("<submixIdentifier>", "");
                                grainLine = grainLine.Replace("</submixIdentifier>", "");
                                grainLine = grainLine.Replace(" ","");

                                // The Hash value for the Submix.
                                loopDefinition.hashIdentifier = audAssetBuilderCommon.Hash.Generate(grainLine);
                            }
                            else if(grainLine.Contains("<playbackOrder>") == true)
                            {
                                grainLine = grainLine.Replace("<playbackOrder>", "");
                                grainLine = grainLine.Replace("</playbackOrder>", "");
                                grainLine = grainLine.Replace(" ","");

                                // The type of playback, in its enum form.
                                if(grainLine == "Sequential") { loopDefinition.playbackType = (uint)LoopTypes.LOOPTYPE_SEQUENTIAL; }
                                if(grainLine == "Random") { loopDefinition.playbackType = (uint)LoopTypes.LOOPTYPE_RANDOM; }
                                if(grainLine == "Walk") { loopDefinition.playbackType = (uint)LoopTypes.LOOPTYPE_WALK; }
                                if(grainLine == "Reverse") { loopDefinition.playbackType = (uint)LoopTypes.LOOPTYPE_REVERSE; }
                                if(grainLine == "Mixed") { loopDefinition.playbackType = (uint)LoopTypes.LOOPTYPE_MIXED; }
                            }
                            else if(grainLine.Contains("</audLoopDefinition>") == true)
                            {
                                // A definition is only kept once its closing tag is seen.
                                loopDefinitionList.Add(loopDefinition);
                            }
                        }       
                    } // else check when parsing inside a tag.
                }

                // Close the file stream.
                grainFileReader.Close();

                // Filename to contain all our final grain information, which is the offset to start, and the pitch value at that offset.
                string actualGrainFilename = OutputDirectory + Path.GetFileNameWithoutExtension(WaveFile.FileName) + ".GRANULARGRAINS";
                FileStream actualGrainFileStream;

                // This allows us to create new files, or overwrite the existing file!
                if(File.Exists(actualGrainFilename))
                {
                    actualGrainFileStream = new FileStream(actualGrainFilename, FileMode.Truncate, FileAccess.Write);
                }
                else
                {
                    actualGrainFileStream = new FileStream(actualGrainFilename, FileMode.CreateNew, FileAccess.Write);
                }
                BinaryWriter actualGrainBinaryWriter = new BinaryWriter(actualGrainFileStream);

                // Write all grain indexes.
                foreach(audGrainData grainData in grainOffsetList)
                {
                    // Grain pairs are written without FixEndian because GenerateFinalPackets reads
                    // them back and does the swap itself.
                    actualGrainBinaryWriter.Write(BitConverter.GetBytes(grainData.startSample));                    

                    // Convert the float to a 32 bit representation.
                    float_union floatVersion;
                    floatVersion.pitchUInt = 0; // This is so we can silence a warning about having un-initialized data. It is overwritten when we assign our float version to it.
                    floatVersion.pitchFloat = grainData.pitch; 

                    actualGrainBinaryWriter.Write(BitConverter.GetBytes(floatVersion.pitchUInt));                    
                }

                // Close these streams for now, we don't need them.
                actualGrainBinaryWriter.Close();
                actualGrainFileStream.Close();

                // Open the .GRANULARLOOPS file.
                string actualLoopFilename = OutputDirectory + Path.GetFileNameWithoutExtension(WaveFile.FileName) + ".GRANULARLOOPS";
                FileStream actualLoopFileStream;
                
                if(File.Exists(actualLoopFilename))
                {
                    actualLoopFileStream = new FileStream(actualLoopFilename, FileMode.Truncate, FileAccess.Write);
                }
                else
                {
                    actualLoopFileStream = new FileStream(actualLoopFilename, FileMode.CreateNew, FileAccess.Write);
                }
                BinaryWriter actualLoopBinaryWriter = new BinaryWriter(actualLoopFileStream);

                // Write out the count of all loop definitions.
                actualLoopBinaryWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopDefinitionList.Count, this.Platform)));

                // Write our loop definitions.
                foreach(audLoopDefinition loopData in loopDefinitionList)
                {
                    actualLoopBinaryWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(loopData.playbackType, this.Platform)));
                    actualLoopBinaryWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopData.validGrains.Count, this.Platform)));
                    actualLoopBinaryWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(loopData.hashIdentifier, this.Platform)));

                    for(int index = 0; index < loopData.validGrains.Count; ++index)
                    {
                        actualLoopBinaryWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopData.validGrains[index], this.Platform)));
                    }
                }

                // close off the last streams we're working with.
                actualLoopBinaryWriter.Close();
                actualLoopFileStream.Close();
            }
            else
            {                                                                                               
                // If the SourceAsset is marked as granular, and we do not have a .grn file, we should monopolise the build process until we have one.
                // If it is not marked as granular, having no .grn file is valid: the user doesn't want to setup any grains at this point in time.
                if(WaveProperties.SourceAsset.Granular)
                {
                    throw new Exception("File " + WaveProperties.SourceAsset.Name + " marked as granular but no .grn file found!");
                }
            }

            // This runs even when no .grn was found; GenerateFinalPackets repeats the granular
            // check for its own file.
            GenerateFinalPackets();
        }

        public class audGrainData
        {
            public uint startSample;
            public float pitch;
        }

        public class audLoopDefinition
        {
            public uint playbackType;
            public uint hashIdentifier;
            public List<int> validGrains = new List<int>();
        }
    }
}
