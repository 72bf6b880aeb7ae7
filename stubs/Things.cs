// A plain stand-in for the game's things and pawns, written from the mod's calls; not the game.
using System.Collections.Generic;
using RimWorld;
using Verse.AI;

namespace Verse
{
	public class Thing
	{
		public ThingDef def;
		public int stackCount = 1;
		public bool Destroyed { get; private set; }
		public void Destroy() => Destroyed = true;
		public bool IngestibleNow => !Destroyed && def.ingestible != null;
	}

	// A thing has one holder: adding a thing already held changes nothing. A thing that may merge
	// joins a held stack of its def and is destroyed.
	public sealed class ThingOwner<T> : List<T> where T : Thing
	{
		public bool TryAdd(T item, bool canMergeWithExistingStacks = true)
		{
			if (Contains(item)) return true;
			T stack = canMergeWithExistingStacks ? Find(held => held.def == item.def) : null;
			if (stack == null)
			{
				Add(item);
				return true;
			}
			stack.stackCount += item.stackCount;
			item.Destroy();
			return true;
		}
	}

	public enum DevelopmentalStage { Baby, Adult }

	public static class DevelopmentalStageExtensions
	{
		public static bool Baby(this DevelopmentalStage stage) => stage == DevelopmentalStage.Baby;
	}

	public sealed class RaceProperties
	{
		public bool Humanlike;
		public FoodTypeFlags foodType;
		public bool CanEverEat(ThingDef food) => food.ingestible != null && (foodType & food.ingestible.foodType) != 0;
	}

	public sealed class Need_Food
	{
		public float CurLevel;
		public float MaxLevel = 1f;
		public Pawn feeder;
	}

	public sealed class Pawn_NeedsTracker
	{
		public Need_Food food = new Need_Food();
	}

	public sealed class Pawn_InventoryTracker
	{
		public ThingOwner<Thing> innerContainer = new ThingOwner<Thing>();
	}

	public class Pawn : Thing
	{
		public RaceProperties RaceProps = new RaceProperties();
		public DevelopmentalStage DevelopmentalStage = DevelopmentalStage.Adult;
		public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
		public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
		public Mutant mutant;
		public readonly Pawn_JobTracker jobs;
		public bool Dead { get; private set; }

		public Pawn() { jobs = new Pawn_JobTracker(this); }

		public bool IsMutant => mutant != null;
		public Job CurJob => jobs.curJob;
		public void Kill() => Dead = true;
	}
}
