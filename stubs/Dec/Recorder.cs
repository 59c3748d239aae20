// Stand-in for the Dec library: Recorder, which writes object graphs (saves) to XML and reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec;

public interface IRecordable
{
    void Record(Recorder recorder);
}

public enum RecorderMode { Read, Write }

// Layout: <Record><refs><ref id="1" class="...">…</ref>…</refs><data>…</data></Record>.
// Shared objects live once in refs; every shared use is <label ref="id"/>.
public class Recorder
{
    private sealed class Context
    {
        public RecorderMode Mode;
        public readonly XElement Refs = new("refs");
        public readonly Dictionary<object, int> Ids = new(ReferenceEqualityComparer.Instance);
        public readonly Dictionary<string, object> ById = new();
        public readonly Queue<(IRecordable obj, XElement element)> Pending = new();
        public readonly HashSet<object> Open = new(ReferenceEqualityComparer.Instance);
    }

    private readonly Context ctx;
    private readonly XElement node;
    private readonly bool shared;

    private Recorder(Context ctx, XElement node, bool shared) => (this.ctx, this.node, this.shared) = (ctx, node, shared);

    public RecorderMode Mode => ctx.Mode;

    // A view whose Record stores shared references (IRecordable objects by id).
    public Recorder Shared() => new(ctx, node, true);

    public static string Write<T>(T root)
    {
        var ctx = new Context { Mode = RecorderMode.Write };
        var top = new XElement("Record");
        new Recorder(ctx, top, true).Record(ref root, "data"); // shared, so the graph's references to the root resolve to it
        while (ctx.Pending.TryDequeue(out var p)) p.obj.Record(new Recorder(ctx, p.element, false));
        top.AddFirst(ctx.Refs);
        return top.ToString();
    }

    public static T Read<T>(string text)
    {
        var ctx = new Context { Mode = RecorderMode.Read };
        var top = XElement.Parse(text);
        var refs = top.Element("refs")?.Elements("ref").ToList() ?? new List<XElement>();
        foreach (XElement r in refs)
        {
            Type type = TypeIndex.Find((string)r.Attribute("class"), typeof(IRecordable));
            if (type == null) Report($"unknown class '{(string)r.Attribute("class")}'");
            else ctx.ById[(string)r.Attribute("id")] = TypeIndex.New(type);
        }
        foreach (XElement r in refs)
            if (ctx.ById.TryGetValue((string)r.Attribute("id"), out object obj)) ((IRecordable)obj).Record(new Recorder(ctx, r, false));
        T root = default;
        new Recorder(ctx, top, false).Record(ref root, "data");
        return root;
    }

    public void Record<T>(ref T value, string label)
    {
        if (ctx.Mode == RecorderMode.Write)
        {
            var el = new XElement(label);
            node.Add(el);
            Put(el, value);
        }
        else if (node.Element(label) is { } el)
            value = Get(el, typeof(T)) is { } v ? (T)v : default;
    }

    private void Put(XElement el, object value)
    {
        if (value == null) { el.SetAttributeValue("null", "true"); return; }
        Type type = value.GetType();
        switch (value)
        {
            case string s: el.Value = s; return;
            case Dec dec: el.Value = dec.DecName; return;
            case Enum or IConvertible: el.Value = Convert.ToString(value, CultureInfo.InvariantCulture); return;
            case IRecordable rec when shared:
                if (!ctx.Ids.TryGetValue(rec, out int id))
                {
                    ctx.Ids[rec] = id = ctx.Ids.Count + 1;
                    var def = new XElement("ref", new XAttribute("id", id), new XAttribute("class", type.FullName));
                    ctx.Refs.Add(def);
                    ctx.Pending.Enqueue((rec, def));
                }
                el.SetAttributeValue("ref", id);
                return;
            case IRecordable rec:
                if (!ctx.Open.Add(rec)) throw new InvalidOperationException($"{type.Name} contains itself: record it through Shared()");
                el.SetAttributeValue("class", type.FullName);
                rec.Record(new Recorder(ctx, el, false));
                ctx.Open.Remove(rec);
                return;
            case IDictionary dict:
                foreach (DictionaryEntry e in dict)
                {
                    var li = new XElement("li", new XElement("key"), new XElement("value"));
                    el.Add(li);
                    Put(li.Element("key"), e.Key);
                    Put(li.Element("value"), e.Value);
                }
                return;
            case IEnumerable items:
                foreach (object item in items)
                {
                    var li = new XElement("li");
                    el.Add(li);
                    Put(li, item);
                }
                return;
        }
        if (!type.IsValueType) throw new InvalidOperationException($"Recorder cannot write {type}");
        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            var child = new XElement(f.Name);
            el.Add(child);
            Put(child, f.GetValue(value));
        }
    }

    private object Get(XElement el, Type type)
    {
        if ((string)el.Attribute("null") == "true") return null;
        if (el.Attribute("ref") is { } id)
        {
            if (!ctx.ById.TryGetValue(id.Value, out object obj)) Report($"no shared object {id.Value} for <{el.Name}>");
            return obj;
        }
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (el.Attribute("class") is { } cls && (type = TypeIndex.Find(cls.Value, type)) == null)
        {
            Report($"unknown class '{cls.Value}' for <{el.Name}>");
            return null;
        }
        if (type == typeof(string)) return el.Value;
        if (type.IsEnum) return Enum.Parse(type, el.Value);
        if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(el.Value, type, CultureInfo.InvariantCulture);
        if (typeof(Dec).IsAssignableFrom(type))
        {
            Dec dec = Database.Get(type, el.Value);
            if (dec == null) Report($"no {type.Name} named '{el.Value}' for <{el.Name}>");
            return dec;
        }
        if (typeof(IRecordable).IsAssignableFrom(type))
        {
            object obj = TypeIndex.New(type);
            ((IRecordable)obj).Record(new Recorder(ctx, el, false));
            return obj;
        }
        if (type.IsArray)
        {
            var items = el.Elements("li").Select(li => Get(li, type.GetElementType())).ToArray();
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }
        Type concrete = TypeIndex.Collection(type, out Type[] args, out bool dictionary);
        if (dictionary)
        {
            var dict = (IDictionary)TypeIndex.New(concrete);
            foreach (XElement li in el.Elements("li"))
                if (Get(li.Element("key"), args[0]) is { } key) dict[key] = Get(li.Element("value"), args[1]);
            return dict;
        }
        if (concrete != null)
        {
            object list = TypeIndex.New(concrete);
            MethodInfo add = concrete.GetMethod("Add", args);
            foreach (XElement li in el.Elements("li")) add.Invoke(list, new[] { Get(li, args[0]) });
            return list;
        }
        if (!type.IsValueType) throw new InvalidOperationException($"Recorder cannot read {type}");
        object value = Activator.CreateInstance(type);
        foreach (XElement child in el.Elements())
            type.GetField(child.Name.LocalName)?.SetValue(value, Get(child, type.GetField(child.Name.LocalName).FieldType));
        return value;
    }

    /// <summary>
    /// As in the parser, problems here only go to standard error, unlike Dec, which reports them
    /// through its configurable handlers.
    /// </summary>
    private static void Report(string message) => Console.Error.WriteLine("[Dec] Recorder: " + message);
}
