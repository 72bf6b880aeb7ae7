// The game's part, played through the stand-in in stubs/: a handful of food defs, loading the mod,
// pawns, and running a bottle-feeding job. The example and the tests start the same game.
using System.Collections.Generic;
using System.Linq;
using BabiesEatAnything;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Example
{
	public static class Game
	{
		public static readonly ThingCategoryDef Meals = new ThingCategoryDef { defName = "Meals", label = "meals" };
		/// <summary>
		/// The only def with babiesCanIngest set, so it is the only food an unmodded baby accepts.
		/// </summary>
		public static readonly ThingDef BabyFood = Food("BabyFood", "baby food", FoodTypeFlags.Meal, 0.3f, Meals, babiesCanIngest: true);
		/// <summary>
		/// Nutrition 0.9 takes a pawn from Human's 0.1 to exactly 1.0, the default MaxLevel, so one
		/// meal fills a baby.
		/// </summary>
		public static readonly ThingDef SimpleMeal = Food("SimpleMeal", "simple meal", FoodTypeFlags.Meal, 0.9f, Meals);
		public static readonly ThingDef Berries = Food("Berries", "berries", FoodTypeFlags.Plant, 0.05f);
		public static readonly ThingDef Beer = Food("Beer", "beer", FoodTypeFlags.Liquor, 0.08f, isDrug: true);
		/// <summary>
		/// Kibble shares no flag with OmnivoreHuman, so no pawn made by Human can ever eat it.
		/// </summary>
		public static readonly ThingDef Kibble = Food("Kibble", "kibble", FoodTypeFlags.Kibble, 0.05f);

		/// <summary>
		/// Preferability stays Undefined, which is inside the Undefined-to-MealFine range that the
		/// bottle-feeding search accepts.
		/// </summary>
		private static ThingDef Food(string defName, string label, FoodTypeFlags foodType, float nutrition, ThingCategoryDef category = null, bool babiesCanIngest = false, bool isDrug = false)
		{
			return new ThingDef
			{
				defName = defName, label = label, IsDrug = isDrug,
				thingCategories = category == null ? null : new List<ThingCategoryDef> { category },
				ingestible = new IngestibleProperties { foodType = foodType, nutrition = nutrition, babiesCanIngest = babiesCanIngest }
			};
		}

		/// <summary>
		/// Call this once per process, because defs are appended and each call loads another mod
		/// instance. The folder and the defs are set first so that startup code can read them.
		/// </summary>
		public static void Start(string settingsFolder)
		{
			ModLoader.SettingsFolder = settingsFolder;
			DefDatabase<ThingDef>.Add(BabyFood, SimpleMeal, Berries, Beer, Kibble);
			ModLoader.LoadMods(typeof(BabiesEatAnythingMod).Assembly);
		}

		/// <summary>
		/// AddRange, not TryAdd, keeps carried stacks of the same def apart.
		/// </summary>
		public static Pawn Human(DevelopmentalStage stage, params Thing[] carried)
		{
			Pawn pawn = new Pawn { DevelopmentalStage = stage };
			pawn.RaceProps.Humanlike = true;
			pawn.RaceProps.foodType = FoodTypeFlags.OmnivoreHuman;
			pawn.needs.food.CurLevel = 0.1f;
			pawn.inventory.innerContainer.AddRange(carried);
			return pawn;
		}

		public static Thing Item(ThingDef def, int count) => new Thing { def = def, stackCount = count };

		public static void BottleFeed(Pawn feeder, Pawn baby, Thing food) => feeder.jobs.StartJob(new Job(baby, food), new JobDriver_BottleFeedBaby());

		public static void Tick(Pawn pawn, int ticks)
		{
			// Stops once the job ends, so the count is only an upper bound.
			for (int i = 0; i < ticks && pawn.jobs.curDriver != null; i++) pawn.jobs.JobTrackerTick();
		}

		// Each click reaches the next frame, which is returned.
		public static List<ScreenLine> ClickRows(SettingsWindow window, params ThingDef[] foods)
		{
			List<ScreenLine> frame = window.DrawFrame();
			foreach (ThingDef food in foods)
			{
				// First throws if a search hides the food's row; the click lands just inside that
				// row's checkbox.
				Rect box = frame.First(line => line.Text.EndsWith($"({food.defName})")).Checkbox.Value;
				Widgets.Click(new Vector2(box.x + 1f, box.y + 1f));
				// Each frame consumes a click, so the rows are redrawn before the next lookup.
				frame = window.DrawFrame();
			}
			return frame;
		}
	}
}
