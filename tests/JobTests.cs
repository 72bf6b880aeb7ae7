// The jobs of shared/JOBS.md, each through the mod's own code as the stand-in joins it. The mod's
// caches are static and its allowed-food list is built once a process, so every test shares one game,
// started once, and the tests of this one class run in turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BabiesEatAnything;
using Example;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

public class JobTests
{
	/// <summary>
	/// Runs once per process before the first test touches JobTests, so Game.Start, which appends
	/// defs, is never repeated.
	/// </summary>
	static JobTests() => Game.Start(Directory.CreateTempSubdirectory().FullName);

	// A new start of the mod, reading the settings file in the folder given or in a new one.
	private static SettingsWindow NewStart(string folder = null)
	{
		// The folder is set before the mod is built because the settings file path comes from it.
		// The new mod is not added to ModLoader.Mods.
		ModLoader.SettingsFolder = folder ?? Directory.CreateTempSubdirectory().FullName;
		return new SettingsWindow(new BabiesEatAnythingMod(new ModContentPack()));
	}

	/// <summary>
	/// Skips the first two recorded lines, leaving the group headers and food rows.
	/// </summary>
	private static IEnumerable<string> Foods(List<ScreenLine> frame) => frame.Skip(2).Select(line => line.Text);

	/// <summary>
	/// Each row is DefIcon's marker plus the label with a capital first letter, for example
	/// "&lt;icon&gt; Berries".
	/// </summary>
	private static List<string> FeedingTab() => Widgets.DrawFrame(new ITab_Pawn_Feeding().FillTab).Select(line => line.Text).ToList();

	// A feeder holding two berries, one tick into feeding them to a baby.
	private static Pawn MidFeed(out Pawn baby)
	{
		// Two berries at 0.05 cannot fill a baby from 0.1, so the feed is still running when this
		// returns.
		Thing berries = Game.Item(Game.Berries, 2);
		Pawn feeder = Game.Human(DevelopmentalStage.Adult, berries);
		baby = Game.Human(DevelopmentalStage.Baby);
		Game.BottleFeed(feeder, baby, berries);
		Game.Tick(feeder, 6);
		return feeder;
	}

	[Fact]
	public void Startup_LoadsSettingsAndAppliesTheFivePatches()
	{
		MethodBase[] targets =
		{
			AccessTools.Method(typeof(FoodUtility), "FoodIsSuitable"),
			AccessTools.PropertyGetter(typeof(ITab_Pawn_Feeding), "BabyConsumableFoods"),
			AccessTools.Method(typeof(FoodUtility), nameof(FoodUtility.BestFoodInInventory)),
			AccessTools.Method(typeof(JobDriver_BottleFeedBaby), "MakeNewToils"),
			AccessTools.Method(typeof(JobDriver_BottleFeedBaby), "FeedBabyFoodFromInventory")
		};
		// GetPatchInfo gives null for a method with no patches, so an unpatched target fails here
		// with a null reference.
		foreach (MethodBase target in targets) Assert.Contains("ab.babieseatanything", Harmony.GetPatchInfo(target).Owners);
		Assert.Equal("Babies Can Eat Anything", Assert.Single(ModLoader.Mods).SettingsCategory());
		Assert.NotNull(BabiesEatAnythingMod.Settings);
	}

	[Fact]
	public void SettingsScreen_ShowsAHeaderACategoryAndARowAHumanEdibleFood()
	{
		// Kibble has no row because its food type is outside OmnivoreHuman. Baby food starts
		// checked as the only babiesCanIngest food.
		string[] expected = { "Drugs", "<icon> [ ] Beer (Beer)", "Meals", "<icon> [x] Baby food (BabyFood)", "<icon> [ ] Simple meal (SimpleMeal)", "Plant", "<icon> [ ] Berries (Berries)" };
		Assert.Equal(expected, Foods(NewStart().DrawFrame()));
	}

	[Fact]
	public void Search_MatchesDefNameOrLabelAndDropsEmptyGroups_BlankShowsAll()
	{
		SettingsWindow window = NewStart();
		// "YFOO" matches the defName babYFOOd without regard to case. "mple me" matches only the
		// label "simple meal", since the defName has no space.
		Widgets.Type("YFOO");
		Assert.Equal(new[] { "Meals", "<icon> [x] Baby food (BabyFood)" }, Foods(window.DrawFrame()));
		Widgets.Type("mple me");
		Assert.Equal(new[] { "Meals", "<icon> [ ] Simple meal (SimpleMeal)" }, Foods(window.DrawFrame()));
		// A search of only whitespace counts as blank, so all three headers and four rows come
		// back.
		Widgets.Type(" ");
		Assert.Equal(7, Foods(window.DrawFrame()).Count());
	}

	[Fact]
	public void Toggle_HidesADefaultFoodAndAddsAnother_TheFeedingTabFollows()
	{
		List<string> foods = Foods(Game.ClickRows(NewStart(), Game.BabyFood, Game.Berries)).ToList();
		Assert.Contains("<icon> [ ] Baby food (BabyFood)", foods);
		Assert.Contains("<icon> [x] Berries (Berries)", foods);
		Assert.Equal(new[] { "<icon> Berries" }, FeedingTab());
	}

	[Fact]
	public void SaveAndReload_BringsBackBothSets_AFileWithoutThemLoadsEmptySets()
	{
		SettingsWindow window = NewStart();
		Game.ClickRows(window, Game.BabyFood, Game.Berries);
		window.Close();
		NewStart(ModLoader.SettingsFolder);
		Assert.Equal(new[] { "BabyFood" }, BabiesEatAnythingMod.Settings.HiddenDefaultFoodDefNames);
		Assert.Equal(new[] { "Berries" }, BabiesEatAnythingMod.Settings.ExtraShownFoodDefNames);

		// Loading this file leaves both sets null in Scribe_Collections.Look, yet the asserts
		// expect empty sets, not null.
		File.WriteAllText(Directory.GetFiles(ModLoader.SettingsFolder).Single(), "<SettingsBlock />");
		NewStart(ModLoader.SettingsFolder);
		Assert.Empty(BabiesEatAnythingMod.Settings.HiddenDefaultFoodDefNames);
		Assert.Empty(BabiesEatAnythingMod.Settings.ExtraShownFoodDefNames);
	}

	[Fact]
	public void FeedingTab_ListsTheShownFoodsOfTheSettingsFile()
	{
		string folder = Directory.CreateTempSubdirectory().FullName;
		// The name matches how Mod.SettingsFile builds it: the mod's class name plus .xml.
		File.WriteAllText(Path.Combine(folder, "BabiesEatAnythingMod.xml"), "<SettingsBlock><HiddenDefaultFoodDefNames><li>BabyFood</li></HiddenDefaultFoodDefNames>"
			+ "<ExtraShownFoodDefNames><li>SimpleMeal</li><li>Berries</li></ExtraShownFoodDefNames></SettingsBlock>");
		NewStart(folder);
		Assert.Equal(new[] { "<icon> Berries", "<icon> Simple meal" }, FeedingTab());
	}

	[Fact]
	public void Suitability_HumanlikeBabiesEatHumanEdibleFoodTheirRaceCanEat()
	{
		Thing meal = Game.Item(Game.SimpleMeal, 1);
		Pawn baby = Game.Human(DevelopmentalStage.Baby);
		// Unmodded, FoodIsSuitable refuses this meal for a baby, because its babiesCanIngest is
		// false.
		Assert.True(FoodUtility.WillEat(baby, meal, baby, true, false));

		Pawn animal = Game.Human(DevelopmentalStage.Baby), noNeed = Game.Human(DevelopmentalStage.Baby), mutant = Game.Human(DevelopmentalStage.Baby), mealsOnly = Game.Human(DevelopmentalStage.Baby);
		animal.RaceProps.Humanlike = false;
		noNeed.needs.food = null;
		mutant.mutant = new Mutant { Def = new MutantDef { overrideFoodType = true } };
		mealsOnly.RaceProps.foodType = FoodTypeFlags.Meal;
		// An animal, a pawn with no food need and a mutant whose def overrides food type are each
		// refused the same meal.
		foreach (Pawn pawn in new[] { animal, noNeed, mutant }) Assert.False(FoodUtility.WillEat(pawn, meal, pawn, true, false));
		// Meal and Plant share no flag, so a baby whose race eats only meals cannot eat berries.
		Assert.False(FoodUtility.WillEat(mealsOnly, Game.Item(Game.Berries, 1), mealsOnly, true, false));
	}

	[Fact]
	public void InventoryFood_FeedsTheBabyFromAnyFoodTheFeederCarriesWhileBottleFeeding()
	{
		Thing meal = Game.Item(Game.SimpleMeal, 1);
		Pawn feeder = Game.Human(DevelopmentalStage.Adult, meal), baby = Game.Human(DevelopmentalStage.Baby);
		// Before any bottle-feeding job, the search still finds nothing for the baby, though the
		// feeder carries a meal.
		Assert.Null(FoodUtility.BestFoodInInventory(feeder, baby, FoodPreferability.Undefined, FoodPreferability.MealFine, 0f, false, false));
		Game.BottleFeed(feeder, baby, meal);
		Game.Tick(feeder, 100);
		Assert.Equal(JobCondition.Succeeded, feeder.jobs.lastJobEndCondition);
		Assert.Empty(feeder.inventory.innerContainer);
		// One meal at 0.9 takes the baby from 0.1 to 1.0 and empties the stack.
		Assert.Equal(1f, baby.needs.food.CurLevel);

		Thing berries = Game.Item(Game.Berries, 2);
		feeder = Game.Human(DevelopmentalStage.Adult, berries);
		// The same baby's race now eats only meals, so no carried food suits it and the job cannot
		// complete.
		baby.RaceProps.foodType = FoodTypeFlags.Meal;
		Game.BottleFeed(feeder, baby, berries);
		Game.Tick(feeder, 100);
		Assert.Equal(JobCondition.Incompletable, feeder.jobs.lastJobEndCondition);
	}

	[Fact]
	public void Dispenser_TheMealGoesThroughTheInventoryToTheBaby_AnEmptyOneEndsTheJob()
	{
		Building_NutrientPasteDispenser dispenser = new Building_NutrientPasteDispenser { mealDef = Game.SimpleMeal, meals = 1 };
		Pawn feeder = Game.Human(DevelopmentalStage.Adult), baby = Game.Human(DevelopmentalStage.Baby);
		Game.BottleFeed(feeder, baby, dispenser);
		// The job is kept before ticking because ending the job clears CurJob.
		Job job = feeder.CurJob;
		Game.Tick(feeder, 1000);
		Assert.Equal(JobCondition.Succeeded, feeder.jobs.lastJobEndCondition);
		// Target B now holds the dispensed meal, not the dispenser, and that meal was eaten up.
		Assert.Equal(Game.SimpleMeal, job.targetB.Thing.def);
		Assert.True(job.targetB.Thing.Destroyed);
		Assert.Equal(0, dispenser.meals);
		Assert.Equal(1f, baby.needs.food.CurLevel);

		Game.BottleFeed(feeder, baby, dispenser);
		Game.Tick(feeder, 1000);
		Assert.Equal(JobCondition.Incompletable, feeder.jobs.lastJobEndCondition);
	}

	[Fact]
	public void Guard_EndsTheFeedWhenTheBabyDiesOrLosesItsFoodNeed_LeavesAnotherJobAlone()
	{
		foreach (Action<Pawn> loss in new Action<Pawn>[] { baby => baby.Kill(), baby => baby.needs.food = null })
		{
			Pawn feeder = MidFeed(out Pawn baby);
			loss(baby);
			feeder.jobs.JobTrackerTick();
			Assert.Null(feeder.CurJob);
			Assert.Equal(JobCondition.Incompletable, feeder.jobs.lastJobEndCondition);
		}

		Pawn mover = MidFeed(out _);
		// The old job's feeding toil is kept so its tick action can run after a new job replaces
		// it.
		Toil feeding = mover.jobs.curDriver.CurToil;
		Game.BottleFeed(mover, Game.Human(DevelopmentalStage.Baby), mover.inventory.innerContainer[0]);
		JobDriver other = mover.jobs.curDriver;
		// The old job already ended with InterruptForced. An EndJobWith from the old driver would
		// end whatever job is current, so this checks the new job survives.
		feeding.tickIntervalAction(1);
		Assert.Same(other, mover.jobs.curDriver);
	}
}
