/*
 * Runs one adjacent-channel power measurement on the VXT2 analyzer and stores its results for the
 * caller. Run switches the instrument to its SA application and configures one carrier and the
 * offset lists from values held by the Acp base class. It then triggers one sweep, fetches the ACP
 * result sets, reads back the settings the instrument actually used, and restores continuous
 * sweeping. IsResultValid tells the caller whether this run filled Result.ExtendedResults.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SignalStudio;

namespace SignalStudio.Hardware.Capture
{
    public class VXT2Acp : Acp
    {
        private VXT2_SAModel saModel = null;
        /// <summary>
        /// The model supplies the center frequency that every later Run sends.
        /// </summary>
        public VXT2Acp(IServiceProvider provider, VXT2_SAModel model) : base(provider)
        {
            saModel = model;
        }

        public override void Run(Connection connection = null)
        {
            var vxt2 = connection.Get<VXT2>();
            vxt2.Send("INST:SEL SA");
            var inst_ret = vxt2.Query("INST:SEL?");
            // The selection is read back rather than assumed, because the instrument stays in its
            // previous mode when the SA application or license is absent; in that case the run
            // ends with IsResultValid false and writes no result.
            if (inst_ret.Trim().ToUpper() != "SA")
            {
                Log.Warning("No spectrum analyzer(GPSA) or related license installed,  ACP measurement will be ignored");
                IsResultValid = false;
                return;
            }

            var mode = vxt2.Query("CONF?");
            if (mode != "ACP")
            {
                vxt2.Send("CONF:ACP");
            }

            vxt2.Send("ACP:BAND:AUTO 1");

            vxt2.RefLevelOffset = RefLevelOffset;           
            vxt2.SendNumber("FREQ:CENT", saModel.SAFrequency);
            vxt2.Send(":ACPower:BANDwidth:SHAPe FLATtop");
            vxt2.Send("ACP:CARR:COUN 1");

            // The reference bandwidth is used both for the carrier spacing and for its integration
            // bandwidth.
            vxt2.SendNumber("[:SENSe]:ACPower:CARRier:LIST:WIDTh", ReferenceBW);
            vxt2.SendNumber("[:SENSe]:ACPower:CARRier:LIST:BANDwidth", ReferenceBW);

            vxt2.Send("ACP:OFFS:TYPE CTOC");
            vxt2.Send("[:SENSe]:ACPower:OFFSet:LIST:STATe " + GetOffsetStates());
            vxt2.Send("[:SENSe]:ACPower:OFFSet:LIST[:FREQuency] " + GetOffsetFreq());
            vxt2.Send("[:SENSe]:ACPower:OFFSet:LIST:BANDwidth " + GetOffsetBWs());

            vxt2.Send("ACP:FREQ:SPAN " + GetSpan().ToString(System.Globalization.CultureInfo.InvariantCulture));
              
            vxt2.Send(":POWer:RANGe:OPTimize IMMediate");

            // With continuous sweep off, the INITiate below takes one sweep and the FETCh queries
            // read that sweep; continuous sweep is turned back on after the readbacks.
            vxt2.Send(":INIT:CONT OFF");

            var format = vxt2.Query(":FORMat:DATA?");
            if (format != "ASC,8")
            {
                vxt2.Send(":FORMat:DATA ASC,8");
            }

            var range = vxt2.QueryNumber(":POWer[:RF]:RANGe?");
            Log.Info("Range for acp measurement: " + range.ToString());
            vxt2.Send(":INITiate:ACP");
      
            var ACP_1_result = vxt2.Query("FETCh:ACP1?");
            var ACP_2_result = vxt2.Query("FETCh:ACP2?");
            var ACP_3_result = vxt2.Query("FETCh:ACP3?");
            var ACP_4_result = vxt2.Query("FETCh:ACP4?");
            // The hardware resource is updated here, before its FirmwareRevision is compared.
            vxt2.HardwareResource.UpdateConnection(vxt2);

            //only fw >=A.14 support ACP7
            var fw_supports_ACP7 = StaticMethods.CompareVersion(vxt2.HardwareResource.FirmwareRevision, "A.14", true) >= 0;
            // On older firmware ACP_7_result is stored as an empty string, so code that reads it
            // must accept an empty value.
            string ACP_7_result = fw_supports_ACP7 ? vxt2.Query("FETCh:ACP7?") : String.Empty;
            
            // These are queried after the sweep, so the stored results describe the settings the
            // instrument applied; with automatic bandwidth these can differ from what was sent.
            var user_span = vxt2.QueryNumber("[:SENSe]:ACPower:FREQuency:SPAN?");
            var RBW_read = vxt2.QueryNumber("[:SENSe]:ACPower:BANDwidth[:RESolution]?");
            var Ref = vxt2.QueryNumber("DISPlay:ACPower:VIEW:WINDow:TRACe:Y:RLEV?");
            var CF = vxt2.QueryNumber("FREQ:CENT?");
            var vbw = vxt2.QueryNumber("[:SENSe]:ACPower:BANDwidth:VIDeo?");
            var ST = vxt2.QueryNumber("[:SENSe]:ACPower:SWEep:TIME?");

            vxt2.Send(":INIT:CONT ON");
           
            Result.ExtendedResults = new ExtendedResults();
            Result.ExtendedResults.ACP_1_result = ACP_1_result;
            Result.ExtendedResults.ACP_2_result = ACP_2_result;
            Result.ExtendedResults.ACP_3_result = ACP_3_result;
            Result.ExtendedResults.ACP_4_result = ACP_4_result;
            Result.ExtendedResults.ACP_7_result = ACP_7_result;

            Result.ExtendedResults.ACP_CF_result = CF;
            Result.ExtendedResults.ACP_Span_result = user_span;
            Result.ExtendedResults.ACP_Ref_result = Ref;

            Result.ExtendedResults.RBW = RBW_read;
            Result.ExtendedResults.VBW = vbw;
            Result.ExtendedResults.ST = ST;

            IsResultValid = true;
        }
    }
}
