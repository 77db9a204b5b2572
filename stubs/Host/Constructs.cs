// Stand-in for the BelveNex host SDK (BelveNex.Constructs.v11): the trigger base class and its
// attribute, trigger constructs, binders and the markup (AML) reader and writer. The host platform
// is not available; this holds only what the trigger plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BelveNex.Utilities.UI.Attributes;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// Names a trigger for the host and the binder and construct types it uses. LicenseId is kept
    /// as data: this stand-in holds no licence key and checks none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TriggerAttribute : Attribute
    {
        public TriggerAttribute(string name) { Name = name; }
        public string Name { get; }
        public Type Construct { get; set; }
        public Type Binder { get; set; }
        public string LicenseId { get; set; }
    }

    /// <summary>The runtime settings of a trigger, filled by its binder.</summary>
    [Serializable]
    public abstract class TriggerConstruct
    {
    }

    /// <summary>Binds a trigger's settings between markup, the settings screen and the construct.</summary>
    public interface IBinder
    {
        void Load(TriggerConstruct construct);
        void Save(TriggerConstruct construct);
        void Load(IAmlReader aml);
        void Save(IAmlWriter aml);
    }

    /// <summary>A trigger as the host lists and describes it.</summary>
    public abstract class Trigger
    {
        public abstract string VectorDrawingBrush { get; }
        public abstract string Label { get; }
        public abstract string Title { get; }
        public abstract string Description { get; }
        public abstract System.Drawing.Icon TriggerIcon16 { get; }
        public abstract System.Drawing.Icon TriggerIcon24 { get; }
        public abstract System.Drawing.Icon TriggerIcon32 { get; }
        public abstract System.Drawing.Icon TriggerIcon48 { get; }
        public abstract System.Drawing.Icon TriggerIcon64 { get; }
        public abstract HelpTopics HelpTopic { get; }

        /// <summary>Writes the one-line summary of the binder's settings.</summary>
        protected abstract void Describe(IBinder binder, StringBuilder sb);

        /// <summary>The summary the host shows for a configured trigger.</summary>
        public string GetSummary(IBinder binder)
        {
            var sb = new StringBuilder();
            Describe(binder, sb);
            return sb.ToString();
        }
    }

    /// <summary>A binder that keeps its settings as named values.</summary>
    public class GenericBinder : IBinder
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("BelveNex stand-in binder key"));
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public virtual void Load(TriggerConstruct construct) { }
        public virtual void Save(TriggerConstruct construct) { }
        public virtual void Load(IAmlReader aml) { }
        public virtual void Save(IAmlWriter aml) { }

        protected T GetValue<T>(string name) => _values.TryGetValue(name, out var value) ? (T)value : default(T);
        protected string GetString(string name) => GetValue<string>(name);
        protected int GetInteger(string name) => GetValue<int>(name);
        protected bool GetBoolean(string name) => GetValue<bool>(name);
        protected void SetValue(string name, object value) => _values[name] = value;

        /// <summary>AES with a random IV; empty text stays empty.</summary>
        protected string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        protected string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            byte[] data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }

    public interface IAmlReader
    {
        bool Has(string name);
        string GetStringDefault(string name, string defaultValue);
        int GetIntegerDefault(string name, int defaultValue);
        bool GetBooleanDefault(string name, bool defaultValue);
        T GetEnumDefault<T>(string name, T defaultValue) where T : struct;
        string[] GetStringArrayDefault(string name, char separator, string[] defaultValue);
    }

    public interface IAmlWriter
    {
        void SetString(string name, string value, bool writeEmpty);
        void SetStringDefault(string name, string value, string defaultValue);
        void SetIntegerDefault(string name, int value, int defaultValue);
        void SetBoolean(string name, bool value);
        void SetBooleanDefault(string name, bool value, bool defaultValue);
        void SetEnum<T>(string name, T value) where T : struct;
        void SetEnumDefault<T>(string name, T value, T defaultValue) where T : struct;
        void SetStringArray(string name, string[] values, char separator, bool writeEmpty);
    }

    /// <summary>
    /// Markup for one trigger: the attributes of one XML element. Enums are written as their
    /// [EnumMarkup] Parameter text and booleans as YES/NO; a value equal to its default is left out.
    /// </summary>
    public class AmlMarkup : IAmlReader, IAmlWriter
    {
        public AmlMarkup(XElement element) { Element = element; }
        public XElement Element { get; }

        public bool Has(string name) => Element.Attribute(name) != null;
        public string GetStringDefault(string name, string defaultValue) => (string)Element.Attribute(name) ?? defaultValue;
        public int GetIntegerDefault(string name, int defaultValue) =>
            int.TryParse(GetStringDefault(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        public bool GetBooleanDefault(string name, bool defaultValue)
        {
            string text = GetStringDefault(name, null);
            return text == null ? defaultValue : text.Equals("YES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads a Parameter text, or a member name; anything else gives the default.</summary>
        public T GetEnumDefault<T>(string name, T defaultValue) where T : struct
        {
            string text = GetStringDefault(name, null);
            if (text == null) return defaultValue;
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (string.Equals(field.GetCustomAttribute<EnumMarkupAttribute>()?.Parameter, text, StringComparison.OrdinalIgnoreCase))
                    return (T)field.GetValue(null);
            }
            return text.StringToEnum(defaultValue);
        }

        public string[] GetStringArrayDefault(string name, char separator, string[] defaultValue) =>
            Has(name) ? GetStringDefault(name, null).Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries) : defaultValue;

        public void SetString(string name, string value, bool writeEmpty)
        {
            if (writeEmpty || !string.IsNullOrEmpty(value)) Element.SetAttributeValue(name, value ?? string.Empty);
        }

        public void SetStringDefault(string name, string value, string defaultValue)
        {
            if (value != null && value != defaultValue) Element.SetAttributeValue(name, value);
        }

        public void SetIntegerDefault(string name, int value, int defaultValue)
        {
            if (value != defaultValue) Element.SetAttributeValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetBoolean(string name, bool value) => Element.SetAttributeValue(name, value ? "YES" : "NO");

        public void SetBooleanDefault(string name, bool value, bool defaultValue)
        {
            if (value != defaultValue) SetBoolean(name, value);
        }

        public void SetEnum<T>(string name, T value) where T : struct
        {
            FieldInfo field = typeof(T).GetField(value.ToString());
            Element.SetAttributeValue(name, field?.GetCustomAttribute<EnumMarkupAttribute>()?.Parameter ?? value.ToString());
        }

        public void SetEnumDefault<T>(string name, T value, T defaultValue) where T : struct
        {
            if (!value.Equals(defaultValue)) SetEnum(name, value);
        }

        public void SetStringArray(string name, string[] values, char separator, bool writeEmpty) =>
            SetString(name, string.Join(separator.ToString(), values), writeEmpty);
    }
}
