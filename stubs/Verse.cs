// A plain stand-in for the game's defs, mod loading, settings and window drawing, written from the
// mod's calls; not the game. Nothing is rendered: a frame is recorded as lines of text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class StaticConstructorOnStartupAttribute : Attribute
	{
	}

	public abstract class Def
	{
		public string defName;
		public string label;
		public string LabelCap => char.ToUpperInvariant(label[0]) + label.Substring(1);
	}

	public sealed class ThingCategoryDef : Def
	{
	}

	[Flags]
	public enum FoodTypeFlags
	{
		None = 0, Meat = 1, Plant = 2, Meal = 4, Liquor = 8, Kibble = 16,
		OmnivoreHuman = Meat | Plant | Meal | Liquor
	}

	public sealed class IngestibleProperties
	{
		public FoodTypeFlags foodType;
		public FoodPreferability preferability;
		public float nutrition;
		public bool babiesCanIngest;
		public bool HumanEdible => (foodType & FoodTypeFlags.OmnivoreHuman) != 0;
	}

	public sealed class ThingDef : Def
	{
		public IngestibleProperties ingestible;
		public List<ThingCategoryDef> thingCategories;
		public bool IsDrug;
		public bool IsNutritionGivingIngestible => ingestible != null && ingestible.nutrition > 0f;
	}

	public static class DefDatabase<T>
	{
		public static List<T> AllDefsListForReading { get; } = new List<T>();
		/// <summary>
		/// Defs are only appended here, with no lookup by defName; the game's database also indexes
		/// each def by its defName.
		/// </summary>
		public static void Add(params T[] defs) => AllDefsListForReading.AddRange(defs);
	}

	public sealed class ModContentPack
	{
	}

	public abstract class ModSettings
	{
		public virtual void ExposeData()
		{
		}
	}

	public abstract class Mod
	{
		private ModSettings modSettings;

		protected Mod(ModContentPack content) { }

		private string SettingsFile => Path.Combine(ModLoader.SettingsFolder, GetType().Name + ".xml");

		public T GetSettings<T>() where T : ModSettings, new()
		{
			if (modSettings == null)
			{
				modSettings = new T();
				if (File.Exists(SettingsFile)) Scribe.Expose(SettingsFile, modSettings, LoadSaveMode.LoadingVars);
			}
			return (T)modSettings;
		}

		public virtual string SettingsCategory() => string.Empty;

		public virtual void DoSettingsWindowContents(Rect inRect)
		{
		}

		public virtual void WriteSettings()
		{
			if (modSettings != null) Scribe.Expose(SettingsFile, modSettings, LoadSaveMode.Saving);
		}
	}

	/// <summary>
	/// The game's side of loading a mod assembly: each Mod subclass is constructed, then each
	/// [StaticConstructorOnStartup] class constructor runs.
	/// </summary>
	public static class ModLoader
	{
		public static string SettingsFolder;
		public static readonly List<Mod> Mods = new List<Mod>();

		public static void LoadMods(Assembly assembly)
		{
			foreach (Type type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract))
				Mods.Add((Mod)Activator.CreateInstance(type, new ModContentPack()));
			foreach (Type type in assembly.GetTypes().Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
				RuntimeHelpers.RunClassConstructor(type.TypeHandle);
		}
	}

	// The game's settings window for one mod: it draws frames into a fixed rect and saves on closing.
	public sealed class SettingsWindow
	{
		public static readonly Rect InRect = new Rect(0f, 0f, 860f, 640f);
		private readonly Mod mod;

		public SettingsWindow(Mod mod) { this.mod = mod; }

		public string Title => mod.SettingsCategory();
		public List<ScreenLine> DrawFrame() => Widgets.DrawFrame(() => mod.DoSettingsWindowContents(InRect));
		public void Close() => mod.WriteSettings();
	}

	public enum LoadSaveMode { Inactive, Saving, LoadingVars }

	public enum LookMode { Value }

	public static class Scribe
	{
		public static LoadSaveMode mode;
		internal static XElement node;

		internal static void Expose(string file, ModSettings settings, LoadSaveMode newMode)
		{
			mode = newMode;
			node = mode == LoadSaveMode.Saving ? new XElement("SettingsBlock") : XElement.Load(file);
			settings.ExposeData();
			if (mode == LoadSaveMode.Saving)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				node.Save(file);
			}
			mode = LoadSaveMode.Inactive;
		}
	}

	public static class Scribe_Collections
	{
		// Loading leaves the set null when the file has no element under its label.
		public static void Look(ref HashSet<string> set, string label, LookMode lookMode)
		{
			if (Scribe.mode == LoadSaveMode.Saving && set != null)
				Scribe.node.Add(new XElement(label, set.Select(value => new XElement("li", value))));
			else if (Scribe.mode == LoadSaveMode.LoadingVars)
				set = Scribe.node.Element(label)?.Elements("li").Select(li => li.Value).ToHashSet();
		}
	}

	public static class Text
	{
		/// <summary>
		/// The height is fixed here; in the game it follows the current font.
		/// </summary>
		public static float LineHeight => 22f;
	}

	public sealed class Listing_Standard
	{
		private Rect rect;
		private float curY;

		public void Begin(Rect rect) { this.rect = rect; curY = rect.y; }
		public void Label(string label) => Widgets.Label(GetRect(Text.LineHeight), label);
		public void GapLine() => Gap(12f);
		public void Gap(float gapHeight) => curY += gapHeight;
		/// <summary>
		/// End is empty here; the game's End closes the group that Begin opened.
		/// </summary>
		public void End() { }

		public Rect GetRect(float height)
		{
			Rect result = new Rect(rect.x, curY, rect.width, height);
			curY += height;
			return result;
		}
	}

	// One line of a recorded frame: what a label showed, with the icon and checkbox drawn before it.
	public sealed class ScreenLine
	{
		public string Text;
		public Rect? Checkbox;
		public override string ToString() => Text;
	}

	public static class Widgets
	{
		private static List<ScreenLine> frame = new List<ScreenLine>();
		private static string prefix = string.Empty;
		private static Rect? checkbox;
		private static string typed;
		private static Vector2? click;

		// What a player does reaches the next frame, once.
		public static void Type(string text) => typed = text;
		public static void Click(Vector2 point) => click = point;

		public static List<ScreenLine> DrawFrame(Action draw)
		{
			frame = new List<ScreenLine>();
			draw();
			typed = null;
			click = null;
			return frame;
		}

		public static void Label(Rect rect, string label)
		{
			frame.Add(new ScreenLine { Text = prefix + label, Checkbox = checkbox });
			prefix = string.Empty;
			checkbox = null;
		}

		public static string TextField(Rect rect, string text)
		{
			text = typed ?? text;
			Label(rect, "|" + text + "|");
			return text;
		}

		/// <summary>
		/// No icon is drawn here, only a text marker before the next label; the game draws the
		/// def's icon.
		/// </summary>
		public static void DefIcon(Rect rect, ThingDef def) => prefix += "<icon> ";

		public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size, bool disabled, bool paintable)
		{
			checkbox = new Rect(topLeft.x, topLeft.y, size, size);
			if (!disabled && click.HasValue && checkbox.Value.Contains(click.Value))
			{
				checkOn = !checkOn;
				click = null;
			}
			prefix += checkOn ? "[x] " : "[ ] ";
		}

		/// <summary>
		/// Nothing happens here: there is no clipping, and the scroll position never moves, unlike
		/// the game's scroll view.
		/// </summary>
		public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
		public static void EndScrollView() { }
	}
}
