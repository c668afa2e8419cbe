/*
 * Checks that changing a setting runs the model's coupling rules, which show or hide related
 * settings, limit the allowed values and clip out-of-range input for both the generator and the
 * analyzer models.
 */
using SignalStudio;
using Xunit;

namespace SignalStudio.Tests
{
   public class CouplingTests : HostTest
   {
      [Fact]
      public void SettingChangesRunTheModelsCouplingRules()
      {
         // An external trigger source is expected to show the delay and polarity settings and to
         // limit the trigger types to Level and Edge. Bus hides both settings again.
         this.Generator.TriggerSource = Vxt2TriggerSource.External1;
         Assert.True(this.Generator.ExternalDelayTimeSetting.Visible && this.Generator.ExternalPolaritySetting.Visible);
         Assert.Equal(new[] { TriggerType.Level, TriggerType.Edge }, this.Generator.TriggerTypeSetting.Values);
         this.Generator.TriggerSource = Vxt2TriggerSource.Bus;
         Assert.False(this.Generator.ExternalDelayTimeSetting.Visible || this.Generator.ExternalPolaritySetting.Visible);

         // The reference power is hidden while in auto mode. In manual mode it shows, and a value
         // of 100 is clipped to 30.
         Assert.False(this.Analyzer.RefPowerSetting.Visible);
         this.Analyzer.RefPowerMode = AutoManual.Manual;
         Assert.True(this.Analyzer.RefPowerSetting.Visible);
         this.Analyzer.RefPower = 100;
         Assert.Equal(30, this.Analyzer.RefPower);
      }
   }
}
