/*
 * Draws the settings screen and keeps the cached food lists that the screen and the feeding tab
 * read. The settings store only exceptions: default foods the player hid and non-default foods the
 * player added. The allowed-food list and its category groups are built once from the def
 * database. The shown list is rebuilt lazily after MarkDirty, which runs on every checkbox change
 * and on saving.
 */
using UnityEngine;
using Verse;
using System.Collections.Generic;
using System.Linq;

namespace BabiesEatAnything
{
	public sealed class BabiesEatAnythingMod : Mod
	{
		public static BabiesEatAnythingSettings Settings;

		private string searchText = string.Empty;
		private Vector2 scrollPosition = Vector2.zero;

		/// <summary>
		/// Settings is assigned first because rebuilding the shown list reads this static field.
		/// </summary>
		public BabiesEatAnythingMod(ModContentPack content) : base(content)
		{
			Settings = GetSettings<BabiesEatAnythingSettings>();
			BabiesEatAnythingCache.MarkDirty();
		}

		public override string SettingsCategory() => "Babies Can Eat Anything";

		public override void DoSettingsWindowContents(Rect inRect)
		{
			Listing_Standard listing = new Listing_Standard();
			listing.Begin(inRect);

			listing.Label("Foods shown in the baby feeding tab. Vanilla and mod foods that already support babies are enabled by default. Other foods can be manually added here.");
			listing.GapLine();

			Rect searchRect = listing.GetRect(30f);
			searchText = Widgets.TextField(searchRect, searchText);
			listing.Gap(6f);

			List<BabiesEatAnythingCache.FoodCategoryGroup> groups = BabiesEatAnythingCache.GetFilteredGroups(searchText);
			// The 110 pixels left over hold the description, gap line and search field.
			Rect outRect = listing.GetRect(inRect.height - 110f);

			// Must match the drawing loop: each group takes LineHeight + 4 for the header plus a 2
			// pixel gap after it, and each food takes a 28 pixel row. For example, groups of 3 and
			// 5 foods give 4 + 2 × (LineHeight + 6) + 8 × 28.
			float viewHeight = 4f;
			foreach (BabiesEatAnythingCache.FoodCategoryGroup group in groups)
			{
				viewHeight += Text.LineHeight + 6f;
				viewHeight += group.Foods.Count * 28f;
			}

			// The width leaves 16 pixels for the scrollbar, and the height never drops below the
			// visible area.
			Rect viewRect = new Rect(outRect.x, outRect.y, outRect.width - 16f, Mathf.Max(outRect.height, viewHeight));
			Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);

			float y = viewRect.y;
			foreach (BabiesEatAnythingCache.FoodCategoryGroup group in groups)
			{
				Widgets.Label(new Rect(viewRect.x, y, viewRect.width, Text.LineHeight), group.Name);
				y += Text.LineHeight + 4f;

				foreach (ThingDef food in group.Foods)
				{
					Rect row = new Rect(viewRect.x, y, viewRect.width, 24f);
					Widgets.DefIcon(new Rect(row.x, row.y, 24f, 24f), food);

					bool shown = Settings.IsShown(food);
					bool previous = shown;
					Widgets.Checkbox(new Vector2(row.x + 32f, row.y), ref shown, 24f, false, true);
					Widgets.Label(new Rect(row.x + 60f, row.y + 2f, row.width - 60f, 24f), $"{food.LabelCap} ({food.defName})");

					// The settings change and the cache is invalidated only when the checkbox
					// actually flipped.
					if (shown != previous)
					{
						Settings.SetShown(food, shown);
						BabiesEatAnythingCache.MarkDirty();
					}

					y += 28f;
				}

				y += 2f;
			}

			Widgets.EndScrollView();
			listing.End();
		}

		public override void WriteSettings()
		{
			base.WriteSettings();
			BabiesEatAnythingCache.MarkDirty();
		}
	}

	public sealed class BabiesEatAnythingSettings : ModSettings
	{
		public HashSet<string> HiddenDefaultFoodDefNames = new HashSet<string>();
		public HashSet<string> ExtraShownFoodDefNames = new HashSet<string>();

		public override void ExposeData()
		{
			Scribe_Collections.Look(ref HiddenDefaultFoodDefNames, "HiddenDefaultFoodDefNames", LookMode.Value);
			Scribe_Collections.Look(ref ExtraShownFoodDefNames, "ExtraShownFoodDefNames", LookMode.Value);

			// After loading, a null set is replaced with an empty one, so IsShown and SetShown
			// need no null checks.
			if (HiddenDefaultFoodDefNames == null) HiddenDefaultFoodDefNames = new HashSet<string>();
			if (ExtraShownFoodDefNames == null) ExtraShownFoodDefNames = new HashSet<string>();
		}

		/// <summary>
		/// A default food is shown unless it is hidden; any other food is shown only if it was
		/// added.
		/// </summary>
		public bool IsShown(ThingDef def)
		{
			if (def == null) return false;
			if (BabiesEatAnythingCache.IsDefaultShown(def)) return !HiddenDefaultFoodDefNames.Contains(def.defName);
			return ExtraShownFoodDefNames.Contains(def.defName);
		}

		public void SetShown(ThingDef def, bool shown)
		{
			if (def == null) return;
			// Uses the same default test as IsShown, so each def is only recorded in the set that
			// IsShown consults.
			if (BabiesEatAnythingCache.IsDefaultShown(def))
			{
				if (shown) HiddenDefaultFoodDefNames.Remove(def.defName);
				else HiddenDefaultFoodDefNames.Add(def.defName);
			}
			else
			{
				if (shown) ExtraShownFoodDefNames.Add(def.defName);
				else ExtraShownFoodDefNames.Remove(def.defName);
			}
		}
	}

	internal static class BabiesEatAnythingCache
	{
		internal sealed class FoodCategoryGroup
		{
			public string Name;
			public List<ThingDef> Foods;
			public FoodCategoryGroup(string name, List<ThingDef> foods) { Name = name; Foods = foods; }
		}

		private static List<ThingDef> shownFoods;
		private static List<ThingDef> allAllowedFoods;
		private static List<FoodCategoryGroup> groupedFoods;
		private static bool dirty = true;

		public static bool IsDefaultShown(ThingDef def)
		{
			return def != null && def.ingestible != null && def.IsNutritionGivingIngestible && def.ingestible.HumanEdible && def.ingestible.babiesCanIngest;
		}

		/// <summary>
		/// Returns the cached list itself, which the feeding-tab patch hands out directly.
		/// </summary>
		public static List<ThingDef> ShownFoods
		{
			get
			{
				if (dirty || shownFoods == null) RebuildShownFoods();
				return shownFoods;
			}
		}

		/// <summary>
		/// Matching is a case-insensitive substring test on defName or label. A blank search
		/// returns the cached groups, and groups with no matches are dropped.
		/// </summary>
		public static List<FoodCategoryGroup> GetFilteredGroups(string searchText)
		{
			EnsureBaseCaches();
			if (string.IsNullOrWhiteSpace(searchText)) return groupedFoods;

			string needle = searchText.Trim().ToLowerInvariant();
			List<FoodCategoryGroup> filtered = new List<FoodCategoryGroup>();
			foreach (FoodCategoryGroup group in groupedFoods)
			{
				List<ThingDef> matched = group.Foods.Where(def => def.defName.ToLowerInvariant().Contains(needle) || def.label.ToLowerInvariant().Contains(needle)).ToList();
				if (matched.Count > 0) filtered.Add(new FoodCategoryGroup(group.Name, matched));
			}
			return filtered;
		}

		/// <summary>
		/// Only the shown list is discarded; the allowed list and groups are never rebuilt after
		/// first use.
		/// </summary>
		public static void MarkDirty()
		{
			dirty = true;
			shownFoods = null;
		}

		private static void EnsureBaseCaches()
		{
			if (allAllowedFoods == null)
				allAllowedFoods = DefDatabase<ThingDef>.AllDefsListForReading.Where(BabyAnyFoodUtility.IsAllowedFood).OrderBy(def => def.label).ToList();

			if (groupedFoods == null)
				groupedFoods = allAllowedFoods.GroupBy(GetCategoryName).OrderBy(group => group.Key).Select(group => new FoodCategoryGroup(group.Key, group.OrderBy(def => def.label).ToList())).ToList();
		}

		private static void RebuildShownFoods()
		{
			EnsureBaseCaches();
			BabiesEatAnythingSettings settings = BabiesEatAnythingMod.Settings;
			shownFoods = allAllowedFoods.Where(settings.IsShown).ToList();
			dirty = false;
		}

		/// <summary>
		/// Groups are sorted by this name and foods within them by label. Example: a def with no
		/// thing categories that is not a drug falls back to its food type name.
		/// </summary>
		private static string GetCategoryName(ThingDef def)
		{
			if (def.thingCategories != null && def.thingCategories.Count > 0)
			{
				ThingCategoryDef cat = def.thingCategories[0];
				if (cat != null) return cat.LabelCap;
			}
			if (def.IsDrug) return "Drugs";
			if (def.ingestible != null) return def.ingestible.foodType.ToString();
			return "Other";
		}
	}
}
