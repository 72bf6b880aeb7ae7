// A plain stand-in for the game's food rules, feeding tab, bottle feeding and dispenser, written from
// the mod's calls; not the game. Each method that the mod patches is kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
	public enum FoodPreferability { Undefined, MealFine }

	public sealed class MutantDef
	{
		public bool overrideFoodType;
	}

	public sealed class Mutant
	{
		public MutantDef Def;
	}

	public static class FoodUtility
	{
		public static bool WillEat(Pawn p, Thing food, Pawn getter, bool careIfNotAcceptableForTitle, bool allowVenerated) => FoodIsSuitable(p, food.def);

		// Unmodded, a baby eats only foods made for babies, and anyone else what its race can eat.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool FoodIsSuitable(Pawn p, ThingDef food) => p.DevelopmentalStage.Baby() ? food.ingestible?.babiesCanIngest == true : p.RaceProps.CanEverEat(food);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Thing BestFoodInInventory(Pawn holder, Pawn eater, FoodPreferability minFoodPref, FoodPreferability maxFoodPref, float minStackNutrition, bool allowDrug, bool allowVenerated)
		{
			return holder.inventory.innerContainer.FirstOrDefault(thing => thing.def.IsNutritionGivingIngestible && thing.IngestibleNow
				&& thing.def.ingestible.preferability >= minFoodPref && thing.def.ingestible.preferability <= maxFoodPref
				&& eater.RaceProps.CanEverEat(thing.def) && (!eater.DevelopmentalStage.Baby() || thing.def.ingestible.babiesCanIngest));
		}

		public static float NutritionForEater(Pawn eater, Thing food) => food.def.ingestible.nutrition;
	}

	public sealed class ITab_Pawn_Feeding
	{
		// Unmodded, every food that babies can ingest.
		private List<ThingDef> BabyConsumableFoods
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => DefDatabase<ThingDef>.AllDefsListForReading.Where(def => def.ingestible?.babiesCanIngest == true).ToList();
		}

		public void FillTab()
		{
			float y = 0f;
			foreach (ThingDef food in BabyConsumableFoods)
			{
				Widgets.DefIcon(new Rect(0f, y, 24f, 24f), food);
				Widgets.Label(new Rect(28f, y, 300f, 24f), food.LabelCap);
				y += 28f;
			}
		}
	}

	public sealed class Building_NutrientPasteDispenser : Thing
	{
		public const int CollectDuration = 50;
		public ThingDef mealDef;
		public int meals;

		public Thing TryDispenseFood()
		{
			if (meals == 0) return null;
			meals--;
			return new Thing { def = mealDef };
		}
	}

	// Target A is the baby, target B the food: an item, or a dispenser.
	public class JobDriver_BottleFeedBaby : JobDriver
	{
		private Pawn Baby => (Pawn)job.targetA.Thing;

		private static Toil GoTo(TargetIndex ind) => ToilMaker.MakeToil("GoTo").FailOnDestroyedNullOrForbidden(ind);

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override IEnumerable<Toil> MakeNewToils()
		{
			yield return GoTo(TargetIndex.B);
			yield return ToilMaker.MakeToil("Reserve");
			yield return GoTo(TargetIndex.B);
			Toil take = ToilMaker.MakeToil("TakeToInventory");
			take.initAction = () => pawn.inventory.innerContainer.TryAdd(job.targetB.Thing, canMergeWithExistingStacks: false);
			yield return take;
			yield return GoTo(TargetIndex.A);
			yield return FeedBabyFoodFromInventory();
		}

		// Each tick feeds one item of the stack, until the baby is full or the stack is gone.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Toil FeedBabyFoodFromInventory()
		{
			Toil toil = ToilMaker.MakeToil("FeedBabyFoodFromInventory");
			Thing food = null;
			toil.initAction = () =>
			{
				food = FoodUtility.BestFoodInInventory(pawn, Baby, FoodPreferability.Undefined, FoodPreferability.MealFine, 0f, false, false);
				if (food == null) EndJobWith(JobCondition.Incompletable);
				else Baby.needs.food.feeder = pawn;
			};
			toil.tickIntervalAction = delta =>
			{
				Need_Food need = Baby.needs.food;
				need.CurLevel = Math.Min(need.MaxLevel, need.CurLevel + FoodUtility.NutritionForEater(Baby, food));
				if (--food.stackCount == 0)
				{
					food.Destroy();
					pawn.inventory.innerContainer.Remove(food);
				}
				if (need.CurLevel >= need.MaxLevel || food.Destroyed) EndJobWith(JobCondition.Succeeded);
			};
			toil.AddFinishAction(() => Baby.needs.food.feeder = null);
			toil.defaultCompleteMode = ToilCompleteMode.Never;
			return toil;
		}
	}
}
