// Stand-in for Caliburn.Micro (not served by the package registry): only the members that the plug-in calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
   public class Screen : INotifyPropertyChanged
   {
      public event PropertyChangedEventHandler PropertyChanged;

      public string DisplayName { get; set; }

      protected virtual void OnActivate()
      {
      }

      protected virtual void OnDeactivate(bool close)
      {
      }

      public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
      {
         var member = (MemberExpression)property.Body;
         this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member.Member.Name));
      }
   }

   public static class Execute
   {
      /// <summary>Without a UI dispatcher the action runs on the calling thread.</summary>
      public static Task OnUIThreadAsync(Action action)
      {
         action();
         return Task.FromResult(true);
      }
   }
}
