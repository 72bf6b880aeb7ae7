// A plain stand-in for the game's job runner, written from the mod's calls; not the game. There is
// no map: going somewhere is instant and a thing can be touched while it exists.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
	public enum JobCondition { None, Succeeded, Incompletable, InterruptForced }

	public enum TargetIndex { A, B }

	public enum ToilCompleteMode { Instant, Delay, Never }

	public enum PathEndMode { Touch }

	public struct LocalTargetInfo
	{
		public Thing Thing;
		public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
	}

	public sealed class Job
	{
		public LocalTargetInfo targetA;
		public LocalTargetInfo targetB;

		public Job(LocalTargetInfo targetA, LocalTargetInfo targetB) { this.targetA = targetA; this.targetB = targetB; }

		public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;

		public void SetTarget(TargetIndex ind, LocalTargetInfo target)
		{
			if (ind == TargetIndex.A) targetA = target;
			else targetB = target;
		}
	}

	public sealed class Toil
	{
		public Pawn actor;
		public Action initAction;
		public Action<int> tickIntervalAction;
		public List<Action> finishActions = new List<Action>();
		public List<Func<bool>> failConditions = new List<Func<bool>>();
		public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
		public int defaultDuration;

		public void AddFinishAction(Action action) => finishActions.Add(action);
		internal void Finish() => finishActions.ForEach(action => action());
	}

	public static class ToilMaker
	{
		/// <summary>
		/// The debug name is dropped here; the game keeps it on the toil.
		/// </summary>
		public static Toil MakeToil(string debugName) => new Toil();
	}

	public static class ToilFailConditions
	{
		public static Toil FailOnDestroyedNullOrForbidden(this Toil toil, TargetIndex ind)
		{
			// Only a null or destroyed target fails here; the game also fails when the target is
			// forbidden.
			toil.failConditions.Add(() => toil.actor.CurJob.GetTarget(ind).Thing?.Destroyed != false);
			return toil;
		}

		/// <summary>
		/// No reachability is checked here, only what FailOnDestroyedNullOrForbidden checks; the
		/// game also fails when the target cannot be touched.
		/// </summary>
		public static Toil FailOnCannotTouch(this Toil toil, TargetIndex ind, PathEndMode peMode) => toil.FailOnDestroyedNullOrForbidden(ind);
	}

	public abstract class JobDriver
	{
		public Pawn pawn;
		public Job job;
		private List<Toil> toils;
		private int curToilIndex;
		private bool toilStarted;
		private int ticksLeftThisToil;

		public Toil CurToil => toils[curToilIndex];
		private bool Ended => pawn.jobs.curDriver != this;

		protected abstract IEnumerable<Toil> MakeNewToils();

		internal void SetupToils()
		{
			toils = MakeNewToils().ToList();
			toils.ForEach(toil => toil.actor = pawn);
		}

		public void EndJobWith(JobCondition condition) => pawn.jobs.EndCurrentJob(condition);

		// One tick of the current toil: init once, fail conditions, the tick action, completion.
		internal void DriverTick()
		{
			Toil toil = CurToil;
			if (!toilStarted)
			{
				toilStarted = true;
				ticksLeftThisToil = toil.defaultDuration;
				toil.initAction?.Invoke();
				if (Ended) return;
			}
			if (toil.failConditions.Any(fail => fail()))
			{
				EndJobWith(JobCondition.Incompletable);
				return;
			}
			// The interval is always 1 here; the game passes the ticks since the last call.
			toil.tickIntervalAction?.Invoke(1);
			if (Ended) return;
			if (toil.defaultCompleteMode == ToilCompleteMode.Instant || toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
		}

		public void ReadyForNextToil()
		{
			if (curToilIndex == toils.Count - 1)
			{
				EndJobWith(JobCondition.Succeeded);
				return;
			}
			CurToil.Finish();
			curToilIndex++;
			toilStarted = false;
		}
	}

	public sealed class Pawn_JobTracker
	{
		private readonly Pawn pawn;
		public Job curJob;
		public JobDriver curDriver;
		public JobCondition lastJobEndCondition;

		public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

		public void StartJob(Job job, JobDriver driver)
		{
			if (curDriver != null) EndCurrentJob(JobCondition.InterruptForced);
			driver.pawn = pawn;
			driver.job = job;
			curJob = job;
			curDriver = driver;
			driver.SetupToils();
		}

		public void JobTrackerTick() => curDriver?.DriverTick();

		// The pawn is idle before the finish actions of the current toil run.
		public void EndCurrentJob(JobCondition condition)
		{
			Toil toil = curDriver?.CurToil;
			curJob = null;
			curDriver = null;
			lastJobEndCondition = condition;
			toil?.Finish();
		}
	}
}
