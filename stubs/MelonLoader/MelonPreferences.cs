// Stand-in for MelonLoader's preferences: categories of typed entries kept in
// UserData/MelonPreferences.cfg under the working directory, a TOML file (through Tomlet) with one
// table per category.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Exceptions;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        /// <summary>The file as it was read at the first CreateCategory of this start; null before.</summary>
        private static TomlDocument _loaded;

        internal static string FilePath =>
            Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            MelonPreferences_Category category = _categories.Find(c => c.Identifier == identifier);
            if (category != null) return category;
            _loaded ??= ReadFile();
            category = new MelonPreferences_Category(identifier);
            _categories.Add(category);
            return category;
        }

        /// <summary>Writes every category to the file.</summary>
        public static void Save()
        {
            foreach (MelonPreferences_Category category in _categories.ToArray())
                category.SaveToFile(false);
        }

        /// <summary>The value the file held at load time for [category] entry, or null.</summary>
        internal static TomlValue Stored(string category, string entry) =>
            _loaded != null && _loaded.TryGetValue(category, out TomlValue table) && table is TomlTable t
                && t.TryGetValue(entry, out TomlValue value) ? value : null;

        /// <summary>The file as it is now; a missing file is an empty document.</summary>
        internal static TomlDocument ReadFile() =>
            File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();

        internal static void WriteFile(TomlDocument document)
        {
            // Tomlet writes small tables inline; categories stay [sections] as in the file.
            foreach (KeyValuePair<string, TomlValue> pair in document)
                if (pair.Value is TomlTable table) table.ForceNoInline = true;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);
        }

        /// <summary>Drops the categories; the next CreateCategory reads the file again.</summary>
        internal static void Forget()
        {
            _categories.Clear();
            _loaded = null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();
        /// <summary>One per entry, in creation order: puts the entry into the category's table.</summary>
        private readonly List<Action<TomlTable>> _writers = new List<Action<TomlTable>>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        /// <summary>The entry takes the value stored in the file when it is of type T, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            if (_entries.TryGetValue(identifier, out object existing))
                return existing as MelonPreferences_Entry<T>
                    ?? throw new InvalidOperationException(Identifier + "." + identifier + " already exists with another type");
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, default_value, description);
            if (MelonPreferences_Entry<T>.TryConvert(MelonPreferences.Stored(Identifier, identifier), out T stored))
                entry.Value = stored;
            _entries.Add(identifier, entry);
            _writers.Add(entry.WriteTo);
            return entry;
        }

        /// <summary>
        /// Writes this category as the table [Identifier], keeping everything else the file holds.
        /// </summary>
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument document = MelonPreferences.ReadFile();
            if (!(document.TryGetValue(Identifier, out TomlValue value) && value is TomlTable table))
            {
                table = new TomlTable();
                document.PutValue(Identifier, table, true);
            }
            foreach (Action<TomlTable> write in _writers) write(table);
            MelonPreferences.WriteFile(document);
            if (printmsg) MelonLogger.Msg("Saved " + Identifier + " to " + MelonPreferences.FilePath);
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        internal MelonPreferences_Entry(string identifier, T default_value, string description)
        {
            Identifier = identifier;
            Description = description;
            Value = default_value;
        }

        public string Identifier { get; }
        public string Description { get; }

        /// <summary>Changes only memory; SaveToFile writes it.</summary>
        public T Value { get; set; }

        internal void WriteTo(TomlTable table)
        {
            TomlValue value = ToToml(Value);
            if (!string.IsNullOrEmpty(Description)) value.Comments.PrecedingComment = Description;
            table.PutValue(Identifier, value, true);
        }

        private static TomlValue ToToml(T value) => value switch
        {
            null => TomlString.Empty,
            int i => new TomlLong(i),
            long l => new TomlLong(l),
            // The float's shortest text, so 0.1f is written as 0.1 and not as its double expansion.
            float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            double d => new TomlDouble(d),
            bool b => TomlBoolean.ValueOf(b),
            string s => new TomlString(s),
            _ => TomletMain.ValueFrom(typeof(T), value),
        };

        /// <summary>
        /// Whether a stored TOML value is a T: integers for int (in range) and long, numbers for float
        /// and double, booleans for bool, strings for string; other types through Tomlet.
        /// </summary>
        internal static bool TryConvert(TomlValue stored, out T value)
        {
            object result = stored == null ? null
                : Array.IndexOf(PlainTypes, typeof(T)) < 0 ? FromTomlet(stored)
                : stored switch
                {
                    TomlLong l when typeof(T) == typeof(int) => l.Value >= int.MinValue && l.Value <= int.MaxValue ? (int)l.Value : null,
                    TomlLong l when typeof(T) == typeof(long) => l.Value,
                    TomlLong l when typeof(T) == typeof(float) => (float)l.Value,
                    TomlLong l when typeof(T) == typeof(double) => (double)l.Value,
                    TomlDouble d when typeof(T) == typeof(float) => (float)d.Value,
                    TomlDouble d when typeof(T) == typeof(double) => d.Value,
                    TomlBoolean b when typeof(T) == typeof(bool) => b.Value,
                    TomlString s when typeof(T) == typeof(string) => s.Value,
                    _ => null,
                };
            value = result is T converted ? converted : default;
            return result is T;
        }

        private static readonly Type[] PlainTypes =
            { typeof(int), typeof(long), typeof(float), typeof(double), typeof(bool), typeof(string) };

        private static object FromTomlet(TomlValue stored)
        {
            try { return TomletMain.To<T>(stored); }
            catch (TomlException) { return null; }
        }
    }
}
