/*
 * Downloads a secure waveform's exported file to a VXT2 arbitrary waveform generator over SCPI and
 * then selects it for playback. Run rejects mirror spectrum, attaches the export service and calls
 * download. download fills in any missing peak or RMS value, exports to a temp file if needed,
 * derives the instrument file name and turns ARB off before streaming the file through DoDownload.
 * DoDownload checks the trigger-wait status bit and free memory, sends the data in chunks, then
 * SelectWaveform loads and selects it. The instrumentFileName field is set by
 * UpdateInstrumentFileName and read later by the space check and selection, so it must be set
 * first.
 */
namespace SignalStudio.Hardware.Playback
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using SignalStudio;
    using SignalStudio.Visa;

    public class VXT2IQDownloader : IQDownloader
    {
        private Channel channel;
        /// <summary>
        /// Target name on the instrument, of the form prefix ":" name ".wfm" once
        /// UpdateInstrumentFileName has run; empty until then.
        /// </summary>
        private string instrumentFileName = string.Empty;
        /// <summary>
        /// Storage prefix placed before the instrument file name; assigned in the constructor.
        /// </summary>
        private string Msus = string.Empty;

        public VXT2IQDownloader(ExportServiceBase exportService, bool mirrorSpectrumEnabled)
            : base(exportService)
        {
            this.MirrorSpectrumEnabled = mirrorSpectrumEnabled;
            this.Msus = "NVWFM";
        }

        public override void Run(Connection connection = null)
        {
            VXT2 instrument = connection.Get<VXT2>();

            // Checked before anything is sent, so an unsupported setting never reaches the
            // instrument.
            if (MirrorSpectrumEnabled)
            {
                throw new NotSupportedException("Mirror spectrum is not supported.");
            }
            this.Waveform.UpdateExportService(this.ExportService);

            this.download(instrument);
        }

        private bool download(VXT2 vxt2)
        {
            // Zero or negative values count as not yet computed, so precomputed peak and RMS are
            // kept.
            if (Waveform.PeakValue <= 0.0)
            {
                Waveform.CalculatePeakValue();
            }

            if (Waveform.Rms <= 0.0)
            {
                Waveform.CalculateRms();
            }

            bool result = false;

            try
            {
                // Only secure waveforms are transferred; for any other waveform nothing is sent.
                if (this.Waveform.IsSecure)
                {

                    if (!File.Exists(this.Waveform.OutputFileName))
                    {
                        this.Waveform.ExportToTempFile(String.Empty);
                    }

                    // Rechecked because the export may not produce the file; in that case the
                    // download stops without contacting the instrument.
                    if (!File.Exists(this.Waveform.OutputFileName))
                    {
                        return false;
                    }

                    // The instrument name is derived from the exported PC file name, not from
                    // WaveformName.
                    this.UpdateInstrumentFileName(this.Waveform.OutputFileName);

                    using (FileStream s = File.Open(this.Waveform.OutputFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // ARB playback is switched off before the file is written.
                        vxt2.Send("SOURce:RADio:ARB:STATe 0");
                        this.DoDownload(vxt2, s, this.instrumentFileName, null);
                    }

                    this.Log.WriteLine(TraceLevel.Info, "Downloading done");
                }
            }
            catch (Exception e)
            {
                this.Log.WriteLine(TraceLevel.Warning, e.Message);
                result = false;

                this.Log.WriteLine(TraceLevel.Error, "Downloading failed");

                // The instrument's error queue is read so the log holds the device-side cause; the
                // exception is then rethrown to the caller.
                string errorText = vxt2.Query("SYST:ERR?");
                this.Log.WriteLine(TraceLevel.Warning, errorText);

                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds the instrument file name from the PC file name: at most 23 characters of the
        /// file-name part, prefixed with Msus and ":" and suffixed with ".wfm". For example
        /// "C:\tmp\abcdefghijklmnopqrstuvwxyz.bin" yields prefix ":abcdefghijklmnopqrstuvw.wfm". A
        /// name that is already set contains ":", so later calls on the same instance return early
        /// and keep it unchanged.
        /// </summary>
        protected void UpdateInstrumentFileName(string pcFileName)
        {
            if (pcFileName == null)
            {
                pcFileName = string.Empty;
            }

            if (!string.IsNullOrEmpty(this.instrumentFileName))
            {
                // has path -> ignore
                if (this.instrumentFileName.IndexOfAny(new char[] { '/', '\\' }) >= 0)
                {
                    return;
                }

                // contains ':' -> ignore
                if (this.instrumentFileName.IndexOf(':') > 0)
                {
                    return;
                }

                string tmpName = Path.GetFileName(this.instrumentFileName);

                // instrument file name length limited
                if (tmpName.Length > 23)
                {
                    tmpName = tmpName.Substring(0, 23);
                }

                this.instrumentFileName = this.Msus + ":" + this.instrumentFileName;
            }

            // A non-empty PC name replaces any earlier value, truncated the same way.
            if (pcFileName.Length > 0)
            {
                string tmpName = Path.GetFileName(pcFileName);

                if (tmpName.Length > 23)
                {
                    tmpName = tmpName.Substring(0, 23);
                }
                this.instrumentFileName = this.Msus + ":" + tmpName;
            }

            // Throws when both the stored name and pcFileName are empty.
            if (string.IsNullOrEmpty(this.instrumentFileName))
            {
                throw new InvalidOperationException("File name error.");
            }

            this.instrumentFileName += ".wfm";
        }

        /// <summary>
        /// Streams the file to the instrument and selects it; the name after the last ":" must be
        /// non-empty, otherwise it returns without sending anything.
        /// </summary>
        private void DoDownload(VXT2 sg, Stream stream, string instrumentFileName, FileDownloader downloader)
        {
            string finalName = instrumentFileName.Split(':').LastOrDefault();
            if (string.IsNullOrEmpty(finalName))
            {
                return;
            }

            // An unparsable reply gives -1, which skips the trigger check instead of failing.
            string str = sg.Query(":STATus:OPERation:CONDition?");
            int result = this.ToInt32(str, -1);
            if (result != -1)
            {
                const int MASK_WFM_WAIT = 32;
                // If bit value 32 is set in the operation condition register, downloading is
                // refused.
                if ((result & MASK_WFM_WAIT) > 0)
                {
                    throw new InvalidOperationException("The instrument is waiting for trigger.");
                }
            }

            FileInfo info = new FileInfo(this.Waveform.OutputFileName);
            // The file length divided by 5 is passed as the sample count; see
            // HasEnoughDiskSpace_EXM for how it is compared with free space.
            if (!this.HasEnoughDiskSpace_EXM(info.Length / 5L, sg))
            {
                throw new InvalidOperationException("No enough space on instrument memory.");
            }

            this.MultiCommandDownload(sg, stream, instrumentFileName, downloader);

            this.SelectWaveform(sg);
        }

        /// <summary>
        /// Alternative transfer that writes the whole file as one :MEM:DATA command through the
        /// session's multi-block writes, declaring the total length up front. Progress is reported,
        /// but its return value is ignored, so this path cannot be cancelled.
        /// </summary>
        private void SingleCommandDownload(VXT2 signalGenerator, Stream stream, string instrumentFileName, FileDownloader downloader)
        {
            string command = ":MEM:DATA '" + instrumentFileName + "',";

            int blockSize = GetDefaultBufferSize(signalGenerator);
            byte[] buffer = new byte[stream.Length < blockSize ? stream.Length : blockSize];

            InstrumentIOSession session = signalGenerator.CurrentSession();

            double oldProgress = 0.0;
            bool first = true;
            do
            {
                long remained = stream.Length - stream.Position;
                // Full chunks reuse one buffer; only the final, shorter remainder gets a new
                // array.
                byte[] b = buffer.Length <= remained ? buffer : new byte[remained];
                stream.Read(b, 0, b.Length);

                if (first)
                {
                    session.WriteManyBlocksStart(command, b, (int)stream.Length);
                }
                else
                {
                    session.WriteManyBlocks(b);
                }

                if (downloader != null)
                {
                    double newProgress = (double)stream.Position / stream.Length;
                    if (newProgress - oldProgress > 0.1)
                    {
                        oldProgress = newProgress;
                        DownloadProgressReportEventArgs args = new DownloadProgressReportEventArgs(newProgress);
                        downloader.OnDownloadProgressReport(this, args);
                    }
                }

                first = false;
            } while (stream.Position < stream.Length);

            session.WriteManyBlocksEnd();
        }

        /// <summary>
        /// Sends the file as several SCPI commands: the first chunk creates the file with :MEM:DATA
        /// and later chunks append with :MEM:DATA:APP. With 2 MiB chunks, a 5 MiB file is sent as
        /// 2, 2 and 1 MiB. An empty stream still sends one empty :MEM:DATA block.
        /// </summary>
        private void MultiCommandDownload(VXT2 signalGenerator, Stream stream, string instrumentFileName, FileDownloader downloader)
        {
            string command = ":MEM:DATA '" + instrumentFileName + "',";
            string commandApp = ":MEM:DATA:APP '" + instrumentFileName + "',";

            int blockSize = GetDefaultBufferSize(signalGenerator);
            byte[] buffer = new byte[stream.Length < blockSize ? stream.Length : blockSize];

            double oldProgress = 0.0;
            bool first = true;
            do
            {
                string cmd = first ? command : commandApp;

                long remained = stream.Length - stream.Position;
                byte[] b = buffer.Length <= remained ? buffer : new byte[remained];
                stream.Read(b, 0, b.Length);

                signalGenerator.SendBlock(cmd, b, 81920);

                if (downloader != null)
                {
                    double newProgress = (double)stream.Position / stream.Length;
                    // A progress event fires only after more than 10% further progress; for the 5
                    // MiB example that happens at 0.4, 0.8 and 1.0.
                    if (newProgress - oldProgress > 0.1)
                    {
                        oldProgress = newProgress;
                        DownloadProgressReportEventArgs args = new DownloadProgressReportEventArgs(newProgress);

                        // A false return from the handler cancels the transfer: the flag is set
                        // and no further chunks are sent.
                        if (!downloader.OnDownloadProgressReport(this, args))
                        {
                            downloader.CurrentDownloadCanceled = true;
                            return;
                        }
                    }
                }

                first = false;
            } while (stream.Position < stream.Length);
        }

        /// <summary>
        /// Fixed chunk size of 2,097,152 bytes (2 MiB); the instrument argument does not affect it.
        /// </summary>
        private static int GetDefaultBufferSize(VXT2 sg)
        {
            return 2097152;
        }

        /// <summary>
        /// Parses with invariant culture; null, empty or non-integer input returns failedValue.
        /// </summary>
        private int ToInt32(string input, int failedValue)
        {
            int ret = failedValue;
            if (!string.IsNullOrEmpty(input))
            {
                ret = Int32.TryParse(input, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var value) ? value : failedValue;
            }

            return ret;
        }

        /// <summary>
        /// Same contract as ToInt32 for 64-bit values; format and overflow errors fall back to
        /// failedValue.
        /// </summary>
        private long ToInt64(string input, long failedValue)
        {
            long ret = failedValue;
            if (!string.IsNullOrEmpty(input))
            {
                try
                {
                    ret = Int64.Parse(input, NumberStyles.Integer, NumberFormatInfo.InvariantInfo);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads free space from the second comma-separated field of the ARB catalog and requires
        /// it to exceed samples/128 + 2048. For example, 256,000 samples need more than 4,048. A
        /// missing or unparsable field yields false.
        /// </summary>
        public virtual bool HasEnoughDiskSpace_EXM(long waveformSamples, VXT2 signalGenerator)
        {
            string freeDiskResult = signalGenerator.Query(":SOUR:RAD:ARB:CAT?");
            if (string.IsNullOrEmpty(freeDiskResult))
            {
                return false;
            }

            string[] tokens = freeDiskResult.Split(',');
            if (tokens.Length <= 1)
            {
                return false;
            }

            long svSpace = this.ToInt64(tokens[1].Trim(), 0);
            if (svSpace > (waveformSamples / 128 + 2048))
            {
                return true;
            }

            // Without enough space, ARB is switched off so the currently selected waveform can be
            // examined.
            string isARB = signalGenerator.Query(":SOURce:RADio:ARB:STATe?");
            if (isARB == "1")
            {
                signalGenerator.Send(":SOURce:RADio:ARB:STATe OFF");
            }

            string fileName = signalGenerator.Query(":SOURce:RADio:ARB:WAV?").Trim('"');
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // The selected waveform is deleted only when it is the file being replaced, after
            // which space is measured again; any other selected waveform leads to false.
            if (this.instrumentFileName.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
            {
                signalGenerator.Send(":SOURce:RADio:ARB:DELete \"" + fileName + "\"");
                signalGenerator.Send("*CLS");

                freeDiskResult = signalGenerator.Query(":SOUR:RAD:ARB:CAT?");
                if (string.IsNullOrEmpty(freeDiskResult))
                {
                    return false;
                }

                tokens = freeDiskResult.Split(',');
                if (tokens.Length <= 1)
                {
                    return false;
                }

                svSpace = this.ToInt64(tokens[1].Trim(), 0);

                if (svSpace > (waveformSamples / 128 + 2048))
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Deletes an existing copy listed in the file catalog, loads the file and selects it. Both
        /// the load and the first deletion wait on *OPC? with the longer timeout argument. Returns
        /// true when the instrument reports a selected waveform.
        /// </summary>
        public virtual bool SelectWaveform(VXT2 sg)
        {
            string name = this.instrumentFileName;
            string cmd = string.Format(CultureInfo.InvariantCulture, "SOURce:RADio:ARB:WAVeform '{0}'", name);
            string cmdQuery = "SOURce:RADio:ARB:WAVeform?";

            // Update specific for VXT2: must re-load waveform if it exists!!
            string res = sg.Query(":SOUR:RAD:ARB:FCAT?");

            if (res.Contains("\"" + Path.GetFileName(this.instrumentFileName) + "\""))
            {
                sg.Send(string.Format(CultureInfo.InvariantCulture, ":SOUR:RAD:ARB:DEL '{0}'", Path.GetFileName(this.instrumentFileName)));
            }

            string loadCmd = string.Format(CultureInfo.InvariantCulture, ":SOUR:RAD:ARB:LOAD '{0}'", this.instrumentFileName);
            sg.Send(loadCmd);
            sg.Query("*OPC?", 300000);

            sg.Send(cmd);
            sg.Query("*OPC?");

            string selectedWaveform = sg.Query(cmdQuery).Trim('"');

            if (!string.IsNullOrEmpty(selectedWaveform))
            {
                // Once a waveform is selected, the copy with the same file name in the default
                // directory is removed.
                string default_dir = sg.Query(":SOURce:RADio:ARB:DEFault:DIRectory?").Trim('"');

                if (!string.IsNullOrEmpty(default_dir))
                {
                    default_dir = default_dir + "\\"
                                  + Path.GetFileName(instrumentFileName);
                    sg.Send(":MMEM:DEL '" + default_dir + "'");
                    sg.Query("*OPC?", 300000);
                }
            }

            return !string.IsNullOrEmpty(selectedWaveform);
        }
    }
}
