// Stand-in for the host library GH_IO (Grasshopper's archive format). It keeps the host's type
// and member names; an archive here is a tree of named chunks written as plain XML in the
// stand-in's own format (it does not read real .gh files).
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetDecimal(string name, decimal value);
        void SetBoolean(string name, bool value);
        void SetGuid(string name, Guid value);
        void SetGuid(string name, int index, Guid value);
        void SetDrawingPointF(string name, PointF value);
        void SetDrawingColor(string name, Color value);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string name);
        int GetInt32(string name);
        double GetDouble(string name);
        decimal GetDecimal(string name);
        bool GetBoolean(string name);
        Guid GetGuid(string name);
        Guid GetGuid(string name, int index);
        PointF GetDrawingPointF(string name);
        Color GetDrawingColor(string name);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>One chunk of the archive: named items (text values) and child chunks.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();
        readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1) { }
        public GH_Chunk(string name, int index) { Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }

        static string Key(string name, int index) => index < 0 ? name : name + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
        static string Inv(IFormattable v) => v.ToString(null, CultureInfo.InvariantCulture);

        void Set(string key, string value)
        {
            var i = _items.FindIndex(kv => kv.Key == key);
            var kv2 = new KeyValuePair<string, string>(key, value ?? "");
            if (i >= 0) _items[i] = kv2; else _items.Add(kv2);
        }

        string Get(string key)
        {
            foreach (var kv in _items)
                if (kv.Key == key) return kv.Value;
            throw new KeyNotFoundException("Archive item '" + key + "' not found in chunk '" + Name + "'");
        }

        public void SetString(string name, string value) => Set(name, value);
        public void SetInt32(string name, int value) => Set(name, Inv(value));
        public void SetDouble(string name, double value) => Set(name, value.ToString("R", CultureInfo.InvariantCulture));
        public void SetDecimal(string name, decimal value) => Set(name, Inv(value));
        public void SetBoolean(string name, bool value) => Set(name, value ? "true" : "false");
        public void SetGuid(string name, Guid value) => Set(name, value.ToString());
        public void SetGuid(string name, int index, Guid value) => Set(Key(name, index), value.ToString());
        public void SetDrawingPointF(string name, PointF value) => Set(name, value.X.ToString("R", CultureInfo.InvariantCulture) + ";" + value.Y.ToString("R", CultureInfo.InvariantCulture));
        public void SetDrawingColor(string name, Color value) => Set(name, value.ToArgb().ToString(CultureInfo.InvariantCulture));

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            var chunk = new GH_Chunk(name, index);
            _chunks.Add(chunk);
            return chunk;
        }

        public bool ItemExists(string name) => _items.Any(kv => kv.Key == name);
        public string GetString(string name) => Get(name);
        public int GetInt32(string name) => int.Parse(Get(name), CultureInfo.InvariantCulture);
        public double GetDouble(string name) => double.Parse(Get(name), CultureInfo.InvariantCulture);
        public decimal GetDecimal(string name) => decimal.Parse(Get(name), CultureInfo.InvariantCulture);
        public bool GetBoolean(string name) => Get(name) == "true";
        public Guid GetGuid(string name) => new Guid(Get(name));
        public Guid GetGuid(string name, int index) => new Guid(Get(Key(name, index)));
        public PointF GetDrawingPointF(string name)
        {
            var parts = Get(name).Split(';');
            return new PointF(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
        }
        public Color GetDrawingColor(string name) => Color.FromArgb(int.Parse(Get(name), CultureInfo.InvariantCulture));

        public GH_IReader FindChunk(string name) => _chunks.FirstOrDefault(c => c.Name == name);
        public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name));
            if (Index >= 0) e.Add(new XAttribute("index", Index));
            foreach (var kv in _items)
                e.Add(new XElement("item", new XAttribute("name", kv.Key), kv.Value));
            foreach (var c in _chunks)
                e.Add(c.ToXml());
            return e;
        }

        internal static GH_Chunk FromXml(XElement e)
        {
            var idx = e.Attribute("index");
            var chunk = new GH_Chunk((string)e.Attribute("name"), idx == null ? -1 : (int)idx);
            foreach (var child in e.Elements())
            {
                if (child.Name == "item") chunk._items.Add(new KeyValuePair<string, string>((string)child.Attribute("name"), child.Value));
                else if (child.Name == "chunk") chunk._chunks.Add(FromXml(child));
            }
            return chunk;
        }
    }

    /// <summary>An archive: a root chunk holding one chunk per appended object.</summary>
    public class GH_Archive
    {
        GH_Chunk _root = new GH_Chunk("Archive");

        public GH_Archive() { }

        public bool AppendObject(GH_ISerializable obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name)) return false;
            var chunk = (GH_Chunk)_root.CreateChunk(name);
            return obj.Write(chunk);
        }

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            if (obj == null) return false;
            var chunk = _root.FindChunk(name);
            if (chunk == null) return false;
            return obj.Read(chunk);
        }

        /// <summary>
        /// Serialize_Xml and Deserialize_Xml are private in this stub, unlike GH_IO's GH_Archive,
        /// where both are public, so here archive text can only be produced or read through
        /// Serialize_Binary, Deserialize_Binary and ReadFromFile.
        /// </summary>
        string Serialize_Xml()
        {
            var doc = new XDocument(new XElement("gh_archive", new XAttribute("format", "stand-in 1"), _root.ToXml()));
            return doc.ToString();
        }

        bool Deserialize_Xml(string xml)
        {
            try
            {
                var doc = XDocument.Parse(xml);
                var rootElement = doc.Root?.Element("chunk");
                if (doc.Root?.Name != "gh_archive" || rootElement == null) return false;
                _root = GH_Chunk.FromXml(rootElement);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] Serialize_Binary() => Encoding.UTF8.GetBytes(Serialize_Xml());

        public bool Deserialize_Binary(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            return Deserialize_Xml(Encoding.UTF8.GetString(data));
        }

        public bool ReadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            return Deserialize_Binary(File.ReadAllBytes(path));
        }
    }
}

namespace GH_IO.Types
{
    /// <summary>Kept so the namespace, which the plug-in names in a using directive, exists.</summary>
    public struct GH_Version
    {
    }
}
