/*
 * Defines three enums for an RF output port, a trigger source and an external termination, with
 * every member carrying a Description attribute that holds its display text.
 */
using System.ComponentModel;
using System.Reflection;
using SignalStudio.Validators;

namespace SignalStudio
{
    public enum RfOutputPortTypeVxt
    {
        [Description("RF Out")]
        RFO,

        [Description("RFIO FD")]
        RFFD,

        [Description("RFIO HD")]
        RFHD
    }//end public enum RfOutputPortTypeVxt


    /// <summary>
    /// Of the three enums, only this one names a type converter.
    /// </summary>
    [TypeConverter(typeof(EnumDescConverter))]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum Vxt2TriggerSource
    {
        [Description("Bus")]
        Bus,

        [Description("External 1")]
        External1,

        [Description("External 2")]
        External2
    }//end public enum Vxt2TriggerSource
    

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ExternalTermination
    {
        /// <summary>
        /// The member is named Normal, but its display text is "50 Ohm".
        /// </summary>
        [Description("50 Ohm")]
        Normal,

        [Description("High Impedance")]
        High,
    }//end public enum ExternalTermination


}//end namespace SignalStudio
