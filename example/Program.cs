// Starts the game with the mod and prints what a player would see: the settings window, a search, two
// clicks, the saved settings file, the feeding tab and four bottle-feeding jobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using RimWorld;
using Verse;

// A fresh folder holds no saved settings, so the mod starts from its defaults.
string folder = Directory.CreateTempSubdirectory("babies-eat-anything").FullName;
Game.Start(folder);
Console.WriteLine("Mods: " + string.Join(", ", ModLoader.Mods.Select(mod => mod.SettingsCategory())));

void Print(string title, List<ScreenLine> frame) => Console.WriteLine($"\n== {title}\n" + string.Join("\n", frame));

SettingsWindow window = new SettingsWindow(ModLoader.Mods[0]);
Print("Settings window: " + window.Title, window.DrawFrame());
// Typed text reaches only the next drawn frame.
Widgets.Type("MEAL");
Print("Search typed: MEAL", window.DrawFrame());
// This empty search reaches the first frame ClickRows draws, so every row is there to click.
Widgets.Type("");
Print("Baby food clicked off, berries clicked on", Game.ClickRows(window, Game.BabyFood, Game.Berries));
window.Close();
// Close saves the settings; Single holds because this folder gets only the mod's file.
Console.WriteLine("\n== Settings file, saved on closing\n" + File.ReadAllText(Directory.GetFiles(folder).Single()));

Print("Feeding tab", Widgets.DrawFrame(new ITab_Pawn_Feeding().FillTab));

// midFeed runs after the first 7 ticks, and up to 1000 more ticks let the job end.
void Feed(string title, Pawn feeder, Pawn baby, Thing food, Action midFeed = null)
{
	Game.BottleFeed(feeder, baby, food);
	Game.Tick(feeder, 7);
	midFeed?.Invoke();
	Game.Tick(feeder, 1000);
	string left = food is Building_NutrientPasteDispenser dispenser ? $"dispenser meals {dispenser.meals}, " : "";
	Console.WriteLine($"\n== {title}\njob {feeder.jobs.lastJobEndCondition}, baby's food {baby.needs.food.CurLevel:0.00}, {left}inventory: "
		+ string.Join(", ", feeder.inventory.innerContainer.Select(thing => $"{thing.def.label} x{thing.stackCount}")));
}

Thing meal = Game.Item(Game.SimpleMeal, 1);
// The meal is both carried and target B; taking an item already held changes nothing, so it is not
// added twice.
Feed("A simple meal from the feeder's inventory", Game.Human(DevelopmentalStage.Adult, meal), Game.Human(DevelopmentalStage.Baby), meal);
Building_NutrientPasteDispenser dispenser = new Building_NutrientPasteDispenser { mealDef = Game.SimpleMeal, meals = 1 };
Feed("A meal from a dispenser", Game.Human(DevelopmentalStage.Adult), Game.Human(DevelopmentalStage.Baby), dispenser);
// The first feed took the dispenser's one meal, so this feed finds it empty.
Feed("The same dispenser, now empty", Game.Human(DevelopmentalStage.Adult), Game.Human(DevelopmentalStage.Baby), dispenser);
Thing berries = Game.Item(Game.Berries, 10);
Pawn baby = Game.Human(DevelopmentalStage.Baby);
// Ten berries at 0.05 cannot fill a baby at 0.1, and 7 ticks cannot use up ten berries, so the job
// is still running when Kill is called.
Feed("Berries, and the baby dies mid-feed", Game.Human(DevelopmentalStage.Adult, berries), baby, berries, baby.Kill);
