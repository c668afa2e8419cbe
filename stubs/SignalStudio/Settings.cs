// Stand-in for the signal-studio host framework: settings, their ranges and converters.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
   #region Setting

   public abstract class Setting : INotifyPropertyChanged
   {
      private bool visible = true;

      protected Setting(string name)
      {
         this.Name = name;
         this.DisplayName = name;
      }

      public event PropertyChangedEventHandler PropertyChanged;

      public string Name { get; private set; }

      public string DisplayName { get; set; }

      public int DisplayIndex { get; set; }

      public string Category { get; set; }

      public bool IsReadOnly { get; set; }

      public object Converter { get; set; }

      public bool Visible
      {
         get { return this.visible; }
         set
         {
            if (this.visible == value)
               return;
            this.visible = value;
            this.OnPropertyChanged("Visible");
         }
      }

      public abstract object ObjectValue { get; }

      /// <summary>Applies the setting's own limits to its value again.</summary>
      public abstract void Clip();

      protected void OnPropertyChanged(string propertyName)
      {
         this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
   }

   public class Setting<T> : Setting
   {
      private T value;

      public Setting(string name)
         : base(name)
      {
      }

      public T Value
      {
         get { return this.value; }
         set
         {
            var coerced = this.Coerce(value);
            if (EqualityComparer<T>.Default.Equals(coerced, this.value))
               return;
            this.value = coerced;
            this.OnPropertyChanged("Value");
         }
      }

      public override object ObjectValue
      {
         get { return this.Value; }
      }

      public Setting<T> Init()
      {
         return this.Init(this.value);
      }

      /// <summary>Sets the initial value without a change notification.</summary>
      public Setting<T> Init(T initialValue)
      {
         this.value = this.Coerce(initialValue);
         return this;
      }

      public override void Clip()
      {
         this.Value = this.value;
      }

      protected virtual T Coerce(T newValue)
      {
         return newValue;
      }
   }

   public class RangeSetting<T> : Setting<T> where T : IComparable<T>
   {
      private T min;
      private T max;

      public RangeSetting(string name, T min, T max)
         : base(name)
      {
         this.min = min;
         this.max = max;
      }

      public T Min
      {
         get { return this.min; }
         set { this.min = value; this.Clip(); }
      }

      public T Max
      {
         get { return this.max; }
         set { this.max = value; this.Clip(); }
      }

      public T StepSize { get; set; }

      protected override T Coerce(T newValue)
      {
         if (newValue.CompareTo(this.min) < 0)
            return this.min;
         if (newValue.CompareTo(this.max) > 0)
            return this.max;
         return newValue;
      }
   }

   public class DoubleSetting : RangeSetting<double>
   {
      public DoubleSetting(string name)
         : base(name, double.MinValue, double.MaxValue)
      {
      }
   }

   public class Int32Setting : RangeSetting<int>
   {
      public Int32Setting(string name)
         : base(name, int.MinValue, int.MaxValue)
      {
      }
   }

   public class Int64Setting : RangeSetting<long>
   {
      public Int64Setting(string name)
         : base(name, long.MinValue, long.MaxValue)
      {
      }
   }

   public class BoolSetting : Setting<bool>
   {
      public BoolSetting(string name)
         : base(name)
      {
      }
   }

   public class EnumSetting<T> : Setting<T> where T : struct
   {
      public EnumSetting(string name)
         : base(name)
      {
         this.Values = (T[])Enum.GetValues(typeof(T));
      }

      /// <summary>The values offered for choice.</summary>
      public T[] Values { get; private set; }

      public EnumSetting<T> ValidValues(params T[] values)
      {
         this.Values = values;
         return this;
      }
   }

   #endregion

   #region TypeCache

   public class FieldAccessor
   {
      public Action<object, object> SetValue { get; set; }
   }

   /// <summary>Finds the setting fields of a model type by the settings' names.</summary>
   public class TypeCache
   {
      private static readonly Dictionary<Type, TypeCache> items = new Dictionary<Type, TypeCache>();
      private readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();

      private TypeCache(Type type)
      {
         var prototype = Activator.CreateInstance(type);
         foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => typeof(Setting).IsAssignableFrom(x.FieldType)))
         {
            var setting = (Setting)field.GetValue(prototype);
            if (setting != null)
               this.fields[setting.Name] = field;
         }
      }

      public static TypeCache GetItem(Type type)
      {
         lock (items)
         {
            TypeCache item;
            if (!items.TryGetValue(type, out item))
               items[type] = item = new TypeCache(type);
            return item;
         }
      }

      public FieldAccessor GetFieldAccessor(string settingName)
      {
         FieldInfo field;
         var accessor = new FieldAccessor();
         if (this.fields.TryGetValue(settingName, out field))
            accessor.SetValue = (target, value) => field.SetValue(target, value);
         return accessor;
      }
   }

   #endregion

   #region Converters (markers that tell the property grid how to show a value)

   public static class Digit
   {
      public class D0 { }
      public class D2 { }
   }

   public class Frequency { }
   public class Frequency<TDigits> : Frequency { }
   public class Percent<TDigits> { }
   public class ShortTime { }
   public class Voltage { }
   public class Samples { }
   public class SampleClock { }
   public class Int32DBm { }
   public class DBm { }
   public class DB { }

   #endregion
}

namespace SignalStudio.Validators
{
   /// <summary>Shows enumeration values by their [Description] and takes them back from it.</summary>
   public class EnumDescConverter : EnumConverter
   {
      public EnumDescConverter(Type type)
         : base(type)
      {
      }

      public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
      {
         if (destinationType == typeof(string) && value != null)
            return Description(this.EnumType.GetField(value.ToString())) ?? value.ToString();
         return base.ConvertTo(context, culture, value, destinationType);
      }

      public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
      {
         var field = this.EnumType.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => Description(x) == value as string);
         return field != null ? field.GetValue(null) : base.ConvertFrom(context, culture, value);
      }

      private static string Description(FieldInfo field)
      {
         var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
         return attribute == null ? null : attribute.Description;
      }
   }
}
