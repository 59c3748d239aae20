// Stand-in for the Dec library: the parser that loads decs from XML files into the Database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Dec;

public class Parser
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private readonly List<(XElement element, string source)> pending = new();
    private readonly List<(object obj, string source)> made = new();

    public void AddDirectory(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            AddFile(file);
    }

    public void AddFile(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) { Report(path, null, e.Message); return; }
        AddString(text, path);
    }

    public void AddString(string xml, string sourceName)
    {
        try { pending.AddRange(XDocument.Parse(xml, LoadOptions.SetLineInfo).Root.Elements().Select(e => (e, sourceName))); }
        catch (XmlException e) { Report(sourceName, null, e.Message); }
    }

    // Creates every added dec, then fills their fields (references resolve against all decs), then calls PostLoad.
    public void Finish()
    {
        var decs = new List<(Dec dec, XElement element, string source)>();
        foreach (var (el, src) in pending)
        {
            string name = (string)el.Attribute("decName");
            Type type = TypeIndex.Find(el.Name.LocalName, typeof(Dec));
            if (el.Attribute("class") != null) type = TypeIndex.Find((string)el.Attribute("class"), type ?? typeof(Dec));
            if (type == null || type.IsAbstract) Report(src, el, $"no dec type '{el.Attribute("class")?.Value ?? el.Name.LocalName}'");
            else if (string.IsNullOrEmpty(name)) Report(src, el, $"{type.Name} without decName");
            else
            {
                var dec = (Dec)TypeIndex.New(type);
                dec.DecName = name;
                if (Database.Add(dec)) decs.Add((dec, el, src));
                else Report(src, el, $"{type.Name} '{name}' is defined twice; the later one is ignored");
            }
        }
        pending.Clear();
        foreach (var (dec, el, src) in decs)
        {
            Fill(dec, el, src);
            made.Add((dec, src));
        }
        foreach (var (obj, src) in made)
        {
            MethodInfo post = null;
            for (Type t = obj.GetType(); t != null && post == null; t = t.BaseType)
                post = t.GetMethod("PostLoad", Members, null, Type.EmptyTypes, null);
            try { post?.Invoke(obj, null); }
            catch (TargetInvocationException e) { Report(src, null, $"{obj.GetType().Name}.PostLoad failed: {e.InnerException}"); }
        }
        made.Clear();
    }

    private void Fill(object obj, XElement el, string src)
    {
        foreach (XElement child in el.Elements())
        {
            string name = child.Name.LocalName;
            MemberInfo member = Member(obj.GetType(), name);
            if (member == null) { Report(src, child, $"{obj.GetType().Name} has no field '{name}'"); continue; }
            try
            {
                if (member is FieldInfo f) f.SetValue(obj, Parse(f.FieldType, child, src, f.GetValue(obj)));
                else if (member is PropertyInfo p) p.SetValue(obj, Parse(p.PropertyType, child, src, p.CanRead ? p.GetValue(obj) : null));
            }
            catch (Exception e) { Report(src, child, $"bad value for {obj.GetType().Name}.{name}: {(e.InnerException ?? e).Message}"); }
        }
    }

    private static MemberInfo Member(Type type, string name)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            var m = (MemberInfo)t.GetFields(Members).FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? t.GetProperties(Members).FirstOrDefault(p => p.SetMethod != null && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (m != null) return m;
        }
        return null;
    }

    private object Parse(Type type, XElement el, string src, object existing)
    {
        if (el.Attribute("class") is { } cls)
            type = TypeIndex.Find(cls.Value, type) ?? throw new FormatException($"no type '{cls.Value}' deriving from {type.Name}");
        type = Nullable.GetUnderlyingType(type) ?? type;
        string text = el.Value.Trim();
        if (type == typeof(string)) return el.Value;
        if (type.IsEnum || type.IsPrimitive || type == typeof(decimal)) return Scalar(type, text);
        if (typeof(Dec).IsAssignableFrom(type)) return Ref(type, text, src, el);
        if (type.IsArray)
        {
            var items = el.Elements().Select(li => Parse(type.GetElementType(), li, src, null)).ToArray();
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }
        Type concrete = TypeIndex.Collection(type, out Type[] args, out bool dictionary);
        if (dictionary)
        {
            var dict = (IDictionary)TypeIndex.New(concrete);
            foreach (XElement child in el.Elements())
            {
                bool pair = child.Name.LocalName == "li" && child.Element("key") != null;
                object key = pair ? Parse(args[0], child.Element("key"), src, null) : Key(args[0], child, src);
                if (key != null) dict[key] = Parse(args[1], pair ? child.Element("value") : child, src, null);
            }
            return dict;
        }
        if (concrete != null)
        {
            object list = TypeIndex.New(concrete);
            MethodInfo add = concrete.GetMethod("Add", args);
            foreach (XElement li in el.Elements()) add.Invoke(list, new[] { Parse(args[0], li, src, null) });
            return list;
        }
        if (type.IsValueType && !el.HasElements && text.Length > 0) return TextStruct(type, text, existing);
        if (!el.HasElements && text.Length > 0) throw new FormatException($"{type.Name} is not given as text");
        object obj = type.IsValueType && existing != null ? existing : TypeIndex.New(type);
        Fill(obj, el, src);
        if (!type.IsValueType) made.Add((obj, src));
        return obj;
    }

    private static object Scalar(Type type, string text) =>
        type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

    private static object Ref(Type type, string name, string src, XElement el)
    {
        if (name.Length == 0) return null;
        Dec dec = Database.Get(type, name);
        if (dec == null) Report(src, el, $"warning: no {type.Name} named '{name}'");
        return dec;
    }

    private static object Key(Type type, XElement el, string src) =>
        typeof(Dec).IsAssignableFrom(type) ? Ref(type, el.Name.LocalName, src, el)
        : type == typeof(string) ? el.Name.LocalName
        : Scalar(type, el.Name.LocalName);

    // "(1, 2, 3)" or "1,2,3" into the X,Y,Z,W (or R,G,B,A) members, in order.
    private static object TextStruct(Type type, string text, object existing)
    {
        string[] parts = text.Trim('(', ')').Split(',', StringSplitOptions.TrimEntries);
        var members = "XYZW".Select(c => Member(type, c.ToString())).Where(m => m != null).ToList();
        if (members.Count < 2) members = "RGBA".Select(c => Member(type, c.ToString())).Where(m => m != null).ToList();
        if (members.Count < 2 || parts.Length > members.Count) throw new FormatException($"'{text}' does not fit {type.Name}");
        object obj = existing ?? Activator.CreateInstance(type);
        for (int i = 0; i < parts.Length; i++)
        {
            if (members[i] is FieldInfo f) f.SetValue(obj, Scalar(f.FieldType, parts[i]));
            else if (members[i] is PropertyInfo p) p.SetValue(obj, Scalar(p.PropertyType, parts[i]));
        }
        return obj;
    }

    /// <summary>
    /// This stub only writes each problem to standard error, unlike Dec, which passes errors and
    /// warnings to its configurable handlers.
    /// </summary>
    private static void Report(string source, XElement el, string message) =>
        Console.Error.WriteLine($"[Dec] {source}{(el is IXmlLineInfo li && li.HasLineInfo() ? ":" + li.LineNumber : "")}: {message}");
}
