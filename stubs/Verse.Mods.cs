/*
 * Stand-in for the game's mod side (namespace Verse): mods, settings files, translation, the
 * settings listing (rows print themselves; a driver queues clicks by label) and a mod loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse;

public class ModContentPack
{
    public string RootDir = "";
    public string PackageId = "";
}

public abstract class Mod
{
    private ModSettings? modSettings;

    protected Mod(ModContentPack content) => Content = content;

    public ModContentPack Content { get; }

    public T GetSettings<T>() where T : ModSettings, new() =>
        (T)(modSettings ??= LoadedModManager.ReadModSettings<T>(Content, GetType().Name));

    public void WriteSettings()
    {
        if (modSettings != null)
        {
            LoadedModManager.WriteModSettings(Content, GetType().Name, modSettings);
        }
    }

    public virtual string SettingsCategory() => "";

    public virtual void DoSettingsWindowContents(Rect inRect)
    {
    }
}

public abstract class ModSettings
{
    public virtual void ExposeData()
    {
    }
}

public enum LoadSaveMode { Inactive, Saving, LoadingVars }

public static class Scribe
{
    public static LoadSaveMode mode;
    public static XElement node = null!;
}

public static class Scribe_Values
{
    public static void Look<T>(ref T value, string label, T defaultValue = default!)
    {
        // This stub writes every value, even one equal to defaultValue. The game's
        // Scribe_Values.Look skips such a value unless forceSave is set. A missing key still reads
        // back as defaultValue, as in the game.
        if (Scribe.mode == LoadSaveMode.Saving)
        {
            Scribe.node.Add(new XElement(label, value));
        }
        else if (Scribe.mode == LoadSaveMode.LoadingVars)
        {
            var element = Scribe.node.Element(label);
            value = element == null
                ? defaultValue
                : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

public static class LongEventHandler
{
    private static readonly List<Action> toExecuteWhenFinished = new();

    public static void ExecuteWhenFinished(Action action) => toExecuteWhenFinished.Add(action);

    public static void ExecuteToExecuteWhenFinished()
    {
        toExecuteWhenFinished.ForEach(action => action());
        toExecuteWhenFinished.Clear();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class StaticConstructorOnStartup : Attribute
{
}

public static class Translator
{
    public static readonly Dictionary<string, string> Keyed = new();

    /// <summary>The key itself when no Keyed string is loaded.</summary>
    public static string Translate(this string key, params object[] args) =>
        Keyed.TryGetValue(key, out var text) ? string.Format(text, args) : key;
}

public class Listing_Standard
{
    public static readonly List<string> QueuedClicks = new();

    public void Begin(Rect rect) => Console.WriteLine("  -- settings window --");

    public void End()
    {
    }

    public void Label(string label) => Console.WriteLine($"  {label}");

    public void GapLine() => Console.WriteLine("  ----");

    public void CheckboxLabeled(string label, ref bool checkOn, string? tooltip = null)
    {
        if (QueuedClicks.Remove(label))
        {
            checkOn = !checkOn;
        }

        Console.WriteLine($"  [{(checkOn ? "x" : " ")}] {label} (tip: {tooltip})");
    }

    public bool ButtonText(string label)
    {
        Console.WriteLine($"  <{label}>");
        return QueuedClicks.Remove(label);
    }
}

public static class LoadedModManager
{
    public static readonly List<Mod> ModHandles = new();
    public static string ConfigFolderPath = "Config";

    /// <summary>Loads a mod from its folder as the game does.</summary>
    public static ModContentPack LoadMod(string rootDir)
    {
        var about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
        var content = new ModContentPack { RootDir = rootDir, PackageId = (string)about.Element("packageId")! };

        foreach (var file in Directory.GetFiles(Path.Combine(rootDir, "Languages", "English", "Keyed"), "*.xml"))
        {
            foreach (var entry in XElement.Load(file).Elements())
            {
                Translator.Keyed[entry.Name.LocalName] = entry.Value;
            }
        }

        var assemblies = Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll").Select(Assembly.LoadFrom).ToList();
        // Code that refers to a mod's assembly by name gets the loaded one.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            assemblies.FirstOrDefault(assembly => assembly.GetName().Name == new AssemblyName(args.Name).Name);

        var types = assemblies.SelectMany(assembly => assembly.GetTypes()).ToList();
        foreach (var type in types.Where(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract))
        {
            ModHandles.Add((Mod)Activator.CreateInstance(type, content));
        }

        foreach (var type in types.Where(type => type.IsDefined(typeof(StaticConstructorOnStartup))))
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        LongEventHandler.ExecuteToExecuteWhenFinished();
        return content;
    }

    public static string SettingsFile(ModContentPack content, string handleName) =>
        Path.Combine(ConfigFolderPath, $"Mod_{content.PackageId}_{handleName}.xml");

    public static T ReadModSettings<T>(ModContentPack content, string handleName) where T : ModSettings, new()
    {
        var settings = new T();
        var file = SettingsFile(content, handleName);
        if (File.Exists(file))
        {
            Scribe.node = XElement.Load(file);
            Scribe.mode = LoadSaveMode.LoadingVars;
            settings.ExposeData();
            Scribe.mode = LoadSaveMode.Inactive;
        }

        return settings;
    }

    public static void WriteModSettings(ModContentPack content, string handleName, ModSettings settings)
    {
        Scribe.node = new XElement("ModSettings");
        Scribe.mode = LoadSaveMode.Saving;
        settings.ExposeData();
        Scribe.mode = LoadSaveMode.Inactive;
        Directory.CreateDirectory(ConfigFolderPath);
        Scribe.node.Save(SettingsFile(content, handleName));
    }
}
