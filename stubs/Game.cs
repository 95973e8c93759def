// The stand-in game's start; it is not the game. It does the host's part: makes its own small set
// of defs, loads a mod folder, runs the mod's startup, then takes the player's actions as typed
// commands, one a line (see README.md).
namespace Verse {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Xml.Linq;
	using RimWorld;
	using UnityEngine;

	public static class Game {
		public static Dictionary<string, ThingFilter> zones = new Dictionary<string, ThingFilter>();
		static string openZone;

		public static void Main(string[] args) {
			string folder = args.Length > 0 ? args[0] : ".";
			string assemblies = Path.Combine(folder, "Assemblies");
			Start(folder, Directory.Exists(assemblies) ? Directory.GetFiles(assemblies, "*.dll").Select(f => Assembly.LoadFrom(f)).ToArray() : new Assembly[0]);
			string line;
			while ((line = Console.ReadLine()) != null) {
				try {
					Command(line.Trim());
				} catch (Exception e) {
					Log.Error(e.Message);
				}
			}
		}

		/// <summary>The start, for mods whose assemblies are loaded already.</summary>
		public static void Start(string modFolder, params Assembly[] mods) {
			MakeDefs();
			string keyed = Path.Combine(modFolder, "Languages/English/Keyed");
			if (Directory.Exists(keyed)) {
				foreach (var e in Directory.GetFiles(keyed, "*.xml").SelectMany(f => XElement.Load(f).Elements())) {
					Translator.keyed[e.Name.LocalName] = e.Value;
				}
			}
			// The game runs these static constructors for every loaded mod; here only the
			// assemblies passed in are searched.
			foreach (var type in mods.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false))) {
				RuntimeHelpers.RunClassConstructor(type.TypeHandle);
			}
			// Queued long events run here at once and in order, including any queued while the
			// queue drains; the game runs them through its long event loop instead, with loading
			// text on screen.
			while (LongEventHandler.queued.Count > 0) {
				LongEventHandler.queued.Dequeue()();
			}
		}

		public static void Command(string line) {
			string[] words = line.Split(' ');
			string rest = line.Substring(words[0].Length).Trim();
			switch (words[0]) {
			case "zone":
				if (!zones.ContainsKey(rest)) {
					zones[rest] = new ThingFilter();
					zones[rest].SetAllowAll(null);
				}
				openZone = rest;
				Find.WindowStack.Add(new StorageSettings(rest));
				Find.WindowStack.Draw();
				break;
			case "click":
				Find.WindowStack.Click(rest);
				break;
			case "thing":
				Console.WriteLine(zones[openZone].Allows(MakeThing(words)) ? "accepted" : "rejected");
				break;
			case "save":
				var saved = new XElement("zones");
				Scribe.Within(LoadSaveMode.Saving, saved, delegate {
					foreach (var name in zones.Keys.ToList()) {
						ThingFilter filter = zones[name];
						Scribe_Deep.Look(ref filter, name);
					}
				});
				saved.Save(rest);
				break;
			case "load":
				var loaded = XElement.Load(rest);
				Scribe.Within(LoadSaveMode.LoadingVars, loaded, delegate {
					foreach (var e in loaded.Elements()) {
						ThingFilter filter = null;
						Scribe_Deep.Look(ref filter, e.Name.LocalName);
						zones[e.Name.LocalName] = filter;
					}
				});
				break;
			default:
				Log.Error("Unknown command: " + line);
				break;
			}
		}

		/// <summary>thing DEF [stuff=DEF] [hp=N/M] [quality=Q] [ingredients=DEF,DEF]</summary>
		static Thing MakeThing(string[] words) {
			var thing = new Thing { def = DefDatabase<ThingDef>.GetNamed(words[1]) };
			foreach (var word in words.Skip(2)) {
				string[] pair = word.Split('=');
				switch (pair[0]) {
				case "stuff":
					thing.Stuff = DefDatabase<ThingDef>.GetNamed(pair[1]);
					break;
				case "hp":
					string[] hp = pair[1].Split('/');
					thing.HitPoints = int.Parse(hp[0]);
					thing.MaxHitPoints = int.Parse(hp[1]);
					break;
				case "quality":
					thing.quality = (QualityCategory)Enum.Parse(typeof(QualityCategory), pair[1], true);
					break;
				case "ingredients":
					thing.comps.Add(new CompIngredients { ingredients = pair[1].Split(',').Select(n => DefDatabase<ThingDef>.GetNamed(n)).ToList() });
					break;
				}
			}
			return thing;
		}

		static void MakeDefs() {
			var root = Category("Root", "all", null);
			var raw = Category("ResourcesRaw", "raw resources", root);
			var textiles = Category("Textiles", "textiles", root);
			var foods = Category("Foods", "foods", root);
			var foodRaw = Category("FoodRaw", "raw food", foods);
			var meals = Category("FoodMeals", "meals", foods);
			var apparel = Category("Apparel", "apparel", root);
			var weapons = Category("Weapons", "weapons", root);
			var manufactured = Category("Manufactured", "manufactured", root);
			ThingCategoryNodeDatabase.RootNode = new TreeNode_ThingCategory(root);

			Item("Steel", "steel", raw);
			Item("WoodLog", "wood", raw);
			Item("Silver", "silver", raw).smallVolume = true;
			Item("Cloth", "cloth", textiles);
			Item("Leather_Cow", "cow leather", textiles);
			Item("RawPotatoes", "potatoes", foodRaw);
			Item("Meat_Cow", "cow meat", foodRaw);
			Item("MealSimple", "simple meal", meals);
			var shirt = Item("Apparel_Shirt", "shirt", apparel);
			shirt.useHitPoints = shirt.hasQuality = true;
			Item("MeleeWeapon_Knife", "knife", weapons).useHitPoints = true;
			Item("BlocksGranite", "granite blocks", manufactured);
			Item("ComponentIndustrial", "component", manufactured).useHitPoints = true;
			DefDatabase<SpecialThingFilterDef>.Add(new SpecialThingFilterDef { defName = "AllowDamaged", label = "damaged", Worker = new DamagedFilterWorker() });
		}

		static ThingCategoryDef Category(string defName, string label, ThingCategoryDef parent) {
			var def = new ThingCategoryDef { defName = defName, label = label, parent = parent };
			DefDatabase<ThingCategoryDef>.Add(def);
			return def;
		}

		static ThingDef Item(string defName, string label, ThingCategoryDef category) {
			var def = new ThingDef { defName = defName, label = label };
			def.thingCategories.Add(category);
			DefDatabase<ThingDef>.Add(def);
			return def;
		}
	}

	class DamagedFilterWorker : SpecialThingFilterWorker {
		public override bool Matches(Thing t) {
			return t.def.useHitPoints && t.HitPoints < t.MaxHitPoints;
		}
	}

	/// <summary>A zone's storage settings, as the game's storage tab shows them.</summary>
	class StorageSettings : Window {
		string zone;
		Vector2 scrollPosition;

		public StorageSettings(string zone) { this.zone = zone; }

		public override void DoWindowContents(Rect inRect) {
			ThingFilterUI.DoThingFilterConfigWindow(inRect, ref scrollPosition, Game.zones[zone], null, 1, null, null, null);
		}
	}
}
