/*
 * Widens what infants may eat and lets bottle feeding use any such food. At startup every Harmony
 * patch below is applied. The suitability postfix only turns vanilla rejections into acceptances
 * for humanlike babies. The feeding-tab postfix swaps in the list chosen in the settings, and the
 * inventory postfix falls back to food the feeder carries. For dispenser targets the toil sequence
 * is rewritten so the meal goes into the feeder's inventory. The feeding toil's tick and finish
 * delegates are wrapped so the job ends when the infant target stops being valid.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace BabiesEatAnything
{
	[StaticConstructorOnStartup]
	public static class StartupPatcher
	{
		static StartupPatcher()
		{
			// PatchAll applies the [HarmonyPatch] classes in this assembly, so none of them take
			// effect until this static constructor has run.
			var harmony = new Harmony("ab.babieseatanything");
			harmony.PatchAll();
		}
	}

	internal static class BabyAnyFoodUtility
	{
		/// <summary>
		/// Unlike the cache's default test, babiesCanIngest is not required here.
		/// </summary>
		public static bool IsAllowedFood(ThingDef food)
		{
			return food != null && food.ingestible != null && food.IsNutritionGivingIngestible && food.ingestible.HumanEdible;
		}
	}

	[HarmonyPatch(typeof(FoodUtility), "FoodIsSuitable")]
	internal static class FoodUtility_FoodIsSuitable_Patch
	{
		/// <summary>
		/// Returns early when vanilla already accepted the food, so it only ever changes false to
		/// true. It applies only to babies with a food need that are not mutants whose def
		/// overrides food type. The final answer still rests on whether the race can ever eat the
		/// food.
		/// </summary>
		private static void Postfix(Pawn p, ThingDef food, ref bool __result)
		{
			if (__result || p == null || food == null) return;
			if (!p.RaceProps.Humanlike || !p.DevelopmentalStage.Baby()) return;
			if (p.needs == null || p.needs.food == null) return;
			if (p.IsMutant)
			{
				Mutant mutant = p.mutant;
				if (mutant != null && mutant.Def.overrideFoodType) return;
			}
			if (!BabyAnyFoodUtility.IsAllowedFood(food)) return;
			__result = p.RaceProps.CanEverEat(food);
		}
	}

	// Replaces the baby feeding tab's food list with the foods chosen in the settings.
	[HarmonyPatch(typeof(ITab_Pawn_Feeding), "BabyConsumableFoods", MethodType.Getter)]
	internal static class ITab_Pawn_Feeding_BabyConsumableFoods_Patch
	{
		private static void Postfix(ref List<ThingDef> __result)
		{
			__result = BabiesEatAnythingCache.ShownFoods;
		}
	}

	// Lets a bottle-feeding pawn use any food from its inventory that the baby will eat.
	[HarmonyPatch(typeof(FoodUtility), nameof(FoodUtility.BestFoodInInventory))]
	internal static class FoodUtility_BestFoodInInventory_Patch
	{
		/// <summary>
		/// Acts only when vanilla found nothing, drugs are not requested, the holder is
		/// bottle-feeding and the eater is a baby. It returns the first inventory stack that passes
		/// every filter, not the best one.
		/// </summary>
		private static void Postfix(Pawn holder, Pawn eater, FoodPreferability minFoodPref, FoodPreferability maxFoodPref, float minStackNutrition, bool allowDrug, bool allowVenerated, ref Thing __result)
		{
			if (__result != null || allowDrug) return;
			if (!(holder?.jobs?.curDriver is JobDriver_BottleFeedBaby)) return;
			if (eater == null || !eater.DevelopmentalStage.Baby()) return;
			if (holder.inventory == null) return;

			ThingOwner<Thing> inv = holder.inventory.innerContainer;
			for (int i = 0; i < inv.Count; i++)
			{
				Thing thing = inv[i];
				if (!thing.def.IsNutritionGivingIngestible) continue;
				if (!thing.IngestibleNow) continue;
				if (!FoodUtility.WillEat(eater, thing, holder, true, allowVenerated)) continue;
				if (thing.def.ingestible.preferability < minFoodPref || thing.def.ingestible.preferability > maxFoodPref) continue;
				// The whole stack must cover minStackNutrition: for example, 2 items at 0.1 each
				// total 0.2 and are skipped when 0.3 is required.
				if (FoodUtility.NutritionForEater(eater, thing) * thing.stackCount < minStackNutrition) continue;
				__result = thing;
				return;
			}
		}
	}

	// Replaces the dispenser toils so the dispensed meal goes into the feeder's inventory.
	[HarmonyPatch(typeof(JobDriver_BottleFeedBaby), "MakeNewToils")]
	internal static class JobDriver_BottleFeedBaby_MakeNewToils_Patch
	{
		private static void Postfix(JobDriver_BottleFeedBaby __instance, ref IEnumerable<Toil> __result)
		{
			if (!(__instance?.job?.targetB.Thing is Building_NutrientPasteDispenser)) return;
			__result = ReplaceDispenserToils(__result);
		}

		/// <summary>
		/// Swaps toils by position: the second becomes an instant no-op and the fourth becomes the
		/// dispense-to-inventory toil, while all others pass through unchanged and in order.
		/// </summary>
		private static IEnumerable<Toil> ReplaceDispenserToils(IEnumerable<Toil> originalToils)
		{
			int index = 0;
			foreach (Toil toil in originalToils)
			{
				if (index == 1)
				{
					yield return SkipDispenserReservationToil().FailOnDestroyedNullOrForbidden(TargetIndex.B);
				}
				else if (index == 3)
				{
					yield return TakeMealFromDispenserToInventory(TargetIndex.B).FailOnDestroyedNullOrForbidden(TargetIndex.B);
				}
				else
				{
					yield return toil;
				}
				index++;
			}
		}

		private static Toil SkipDispenserReservationToil()
		{
			Toil toil = ToilMaker.MakeToil("SkipDispenserReservationToil");
			toil.defaultCompleteMode = ToilCompleteMode.Instant;
			return toil;
		}

		// Takes a meal from the dispenser and puts it into the feeder's inventory.
		private static Toil TakeMealFromDispenserToInventory(TargetIndex ind)
		{
			Toil toil = ToilMaker.MakeToil("TakeMealFromDispenserToInventory");
			toil.initAction = delegate
			{
				Pawn actor = toil.actor;
				Building_NutrientPasteDispenser dispenser = actor.jobs.curJob.GetTarget(ind).Thing as Building_NutrientPasteDispenser;
				if (dispenser == null)
				{
					actor.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
					return;
				}
				Thing thing = dispenser.TryDispenseFood();
				if (thing == null || actor.inventory == null || !actor.inventory.innerContainer.TryAdd(thing, canMergeWithExistingStacks: false))
				{
					actor.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
					return;
				}
				// Retargeting B from the dispenser to the meal lets the following toils treat B as
				// the carried food.
				actor.CurJob.SetTarget(ind, thing);
			};
			toil.FailOnCannotTouch(ind, PathEndMode.Touch);
			// The actor stays CollectDuration ticks after taking the meal and fails early if it
			// can no longer touch the dispenser.
			toil.defaultCompleteMode = ToilCompleteMode.Delay;
			toil.defaultDuration = Building_NutrientPasteDispenser.CollectDuration;
			return toil;
		}
	}

	// Guards the feeding toil against the baby becoming invalid while being fed.
	[HarmonyPatch(typeof(JobDriver_BottleFeedBaby), "FeedBabyFoodFromInventory")]
	internal static class JobDriver_BottleFeedBaby_FeedBabyFoodFromInventory_Patch
	{
		private static void Postfix(JobDriver_BottleFeedBaby __instance, Toil __result)
		{
			BottleFeedSafety.WrapToil(__instance, __result);
		}
	}

	internal static class BottleFeedSafety
	{
		/// <summary>
		/// Edits the toil in place through its private fields. The new tick action ends the job
		/// before ticking if the baby is invalid. It turns a null reference from the original into
		/// ending the job only when the baby became invalid; otherwise the exception propagates.
		/// Finish actions swallow a null reference only when the target baby is gone.
		/// </summary>
		public static void WrapToil(JobDriver_BottleFeedBaby driver, Toil toil)
		{
			if (driver == null || toil == null) return;

			Traverse traverse = Traverse.Create(toil).Field("tickIntervalAction");
			var originalTickIntervalAction = traverse.GetValue<Action<int>>();
			if (originalTickIntervalAction != null)
			{
				traverse.SetValue((Action<int>)(delegate (int delta)
				{
					if (!HasValidBaby(driver))
					{
						EndBottleFeedSafely(driver);
						return;
					}

					try
					{
						originalTickIntervalAction(delta);
					}
					catch (NullReferenceException) when (!HasValidBaby(driver))
					{
						EndBottleFeedSafely(driver);
					}
				}));
			}

			List<Action> finishActions = Traverse.Create(toil).Field("finishActions").GetValue<List<Action>>();
			if (finishActions == null) return;

			for (int i = 0; i < finishActions.Count; i++)
			{
				Action originalFinishAction = finishActions[i];
				if (originalFinishAction == null) continue;
				// originalFinishAction is a per-iteration local, so each wrapper calls its own
				// action.
				finishActions[i] = delegate
				{
					try
					{
						originalFinishAction();
					}
					catch (NullReferenceException) when (!HasValidFinishBaby(driver))
					{
					}
				};
			}
		}

		/// <summary>
		/// The pawn must still run this very driver with a job, and the target baby must pass the
		/// finish check.
		/// </summary>
		private static bool HasValidBaby(JobDriver_BottleFeedBaby driver)
		{
			if (driver?.pawn?.jobs != null)
			{
				if (driver.job != null)
				{
					return driver.pawn.jobs.curDriver == driver && HasValidFinishBaby(driver);
				}
			}
			return false;
		}

		/// <summary>
		/// Target A must be a pawn that is neither destroyed nor dead and still has a food need.
		/// </summary>
		private static bool HasValidFinishBaby(JobDriver_BottleFeedBaby driver)
		{
			Pawn pawn = driver?.job?.targetA.Thing as Pawn;
			if (pawn != null && !pawn.Destroyed && !pawn.Dead)
			{
				return pawn.needs?.food != null;
			}
			return false;
		}

		/// <summary>
		/// Ends the job only while this driver is still current, so a different job the pawn has
		/// moved on to is left running.
		/// </summary>
		private static void EndBottleFeedSafely(JobDriver_BottleFeedBaby driver)
		{
			if (driver?.pawn?.jobs == null || driver.pawn.jobs.curDriver != driver)
			{
				return;
			}
			driver.pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
		}
	}
}
