// Plays the game's part for the plug-in: a short flight in the stand-in, with one crewed part lost at the end.
using System;
using Keystone;
using UnityEngine;

var ship = Game.Flight();
var pod = Game.AddPart(ship, "Command pod");
var cabin = Game.AddPart(ship, "Crew cabin");
var engine = Game.AddModule<ModuleEngines>(Game.AddPart(ship, "Liquid engine"));
engine.propellants.Add(new Propellant { name = "LiquidFuel" });
Game.Seat(pod, "Jebediah");
Game.Seat(cabin, "Bill");
Game.Seat(cabin, "Bob");

// Loaded as the game loads it, and switched on as a player would in the settings window.
Game.Load(typeof(SmoothPortraits.Portraits).Assembly);
var mod = Kit.Mods[0];
((Toggle)mod.Settings["lastMoments"]).Value = true;

// Lift-off: the engine burns, the ship climbs and drifts, and the crew are pressed down, back and aside.
engine.EngineIgnited = true;
engine.finalThrust = 120f;
ship.totalMass = 6;
ship.perturbation = new Vector3(0.3f, 1.5f, 0.5f) * 9.81f;
for (int second = 1; second <= 3; second++) {
    Loop.Run(1f);
    Console.WriteLine("t " + second + " s: " + mod.Status());
}

// The cabin explodes.
Game.Lose(cabin, true);
Loop.Run(0.5f);
Console.WriteLine("after the loss: " + mod.Status());
Loop.Run(2f);
foreach (var card in KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance.Portraits)
    Console.WriteLine(card.crewPcm.name + ": " + (card.gameObject.activeSelf ? "portrait shown" : "no portrait") + ", " + card.crewPcm.rosterStatus);
Game.End();
Console.WriteLine("flight ended");
