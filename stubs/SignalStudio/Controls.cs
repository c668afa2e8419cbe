// Stand-in for the signal-studio host framework: its screens without a screen (property grid, progress,
// variable browser, dialogs answered by a settable responder) and the MATLAB workspace (in memory;
// MATLAB itself is a host program that cannot be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using SignalStudio.Engine;
using SignalStudio.Matlab;

namespace SignalStudio
{
   public class MatlabModel
   {
      private readonly MatlabService service = new MatlabService();

      /// <summary>The MATLAB engine; started when first asked for.</summary>
      public MatlabService Service()
      {
         if (!this.service.Started)
            this.service.Start();
         return this.service;
      }

      public void PutComplexArray(string name, Complex[] data)
      {
         this.Service().Workspace[name] = data.ToArray();
      }

      public Complex[] GetComplexArray(string name)
      {
         return this.Service().Workspace[name].ToArray();
      }
   }
}

namespace SignalStudio.Matlab
{
   public class MatlabService
   {
      public Dictionary<string, Complex[]> Workspace { get; private set; }

      public bool Started
      {
         get { return this.Workspace != null; }
      }

      public void Start()
      {
         this.Workspace = new Dictionary<string, Complex[]>();
      }
   }
}

namespace SignalStudio.Controls
{
   public class PropertyGridViewModel : Screen
   {
      private readonly List<Setting> settings;

      public PropertyGridViewModel(IEnumerable<Setting> settings)
      {
         this.settings = settings.ToList();
         this.UpdateGui();
      }

      /// <summary>What the grid shows: the visible settings with their values.</summary>
      public IList<string> Rows { get; private set; }

      public void UpdateGui()
      {
         this.Rows = this.settings.Where(x => x.Visible).Select(x => x.DisplayName + ": " + x.ObjectValue).ToList();
         this.NotifyOfPropertyChange(() => this.Rows);
      }
   }

   public class ProgressViewModel : Screen
   {
      public Action<ProgressViewModel> Action { get; set; }

      public Action<ProgressViewModel> CancelAction { get; set; }

      public bool CancelVisible { get; set; }
   }

   public class VariableBrowserViewModel : Screen
   {
      public VariableBrowserViewModel(MatlabModel matlabModel)
      {
         this.MatlabModel = matlabModel;
      }

      public MatlabModel MatlabModel { get; private set; }

      public string PlayText { get; set; }

      public string VariableName { get; set; }
   }

   public static class Loader
   {
      /// <summary>Plays the person at a dialog other than a progress dialog; null: every such dialog is cancelled.</summary>
      public static Func<object, bool?> Responder { get; set; }

      /// <summary>A progress dialog runs its action; any other dialog is answered by the responder.</summary>
      public static bool? ShowDialog(object viewModel)
      {
         var progress = viewModel as ProgressViewModel;
         if (progress != null)
         {
            progress.Action(progress);
            return true;
         }
         return Responder == null ? false : Responder(viewModel);
      }
   }
}

namespace SignalStudio.Hardware
{
   public class HardwareViewModel : Screen
   {
      public HardwareViewModel(HardwareModel model)
      {
         this.Model = model;
      }

      public HardwareModel Model { get; private set; }

      protected bool CheckConnection()
      {
         if (!this.Model.IsConnected)
            this.Model.Get<Log>()?.Warning(this.Model.DisplayName + " is not connected.");
         return this.Model.IsConnected;
      }
   }

   public class PlaybackViewModel : HardwareViewModel
   {
      public PlaybackViewModel(PlaybackModel model)
         : base(model)
      {
      }
   }
}
