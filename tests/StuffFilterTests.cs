namespace StuffFilter.Tests {
	using System;
	using System.IO;
	using System.Reflection;
	using RimWorld;
	using Verse;
	using Xunit;

	/// <summary>Plays the stand-in game as a player would, through the commands of its start.</summary>
	public class StuffFilterTests {
		static readonly string startLog;

		static StuffFilterTests() {
			// The mod folder is four directories above the test binaries; Start reads its keyed
			// texts from there and runs the startup of the assembly that holds Dialog_StuffFilter.
			string modFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");
			startLog = Capture(() => Game.Start(modFolder, typeof(Dialog_StuffFilter).Assembly));
		}

		static string Capture(Action action) {
			var output = new StringWriter();
			TextWriter console = Console.Out;
			// Console.Out is put back in the finally block, so a throwing action does not leave
			// later output captured.
			Console.SetOut(output);
			try {
				action();
			} finally {
				Console.SetOut(console);
			}
			return output.ToString();
		}

		static string Play(params string[] commands) {
			return Capture(() => Array.ForEach(commands, Game.Command));
		}

		static string Answer(string thing) {
			return Play("thing " + thing).Trim();
		}

		/// <summary>Opens the zone's material filter, turns it on, ticks the materials and saves.</summary>
		static void MaterialFilter(string zone, params string[] materials) {
			// Opens the zone's window, then the material filter dialog, then ticks the enable box;
			// each material after that is a click on its label.
			Play("zone " + zone, "click Material filter: off", "click Enable material filter");
			foreach (var material in materials) {
				Play("click " + material);
			}
			Play("click Save");
		}

		static void SetRange(string zone, string field, object range) {
			typeof(ThingFilter).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game.zones[zone], range);
		}

		[Fact]
		public void StartOverwritesTheGameMethods() {
			Assert.Contains("[StuffFilter] Inject event queued.", startLog);
			Assert.Contains("[StuffFilter] Detour complete.", startLog);
			MaterialFilter("Start", "steel");
			Assert.Equal("accepted", Answer("MeleeWeapon_Knife stuff=Steel"));
			Assert.Equal("rejected", Answer("MeleeWeapon_Knife stuff=WoodLog"));
		}

		[Fact]
		public void ItemFilterWindowClearsAllowsAndOpensTheMaterialFilter() {
			string window = Play("zone Window");
			// Carriage returns are removed so that the check of the three buttons, in this order,
			// also holds where the console writes them.
			Assert.Contains("<Material filter: off>\n<ClearAll>\n<AllowAll>\n", window.Replace("\r", ""));
			Assert.Contains("  [ ] steel", Play("click ClearAll"));
			Assert.Contains("  [x] steel", Play("click AllowAll"));
			Assert.Contains("  [ ] knife", Play("click knife"));
			Assert.Equal("rejected", Answer("MeleeWeapon_Knife stuff=Steel"));
			Assert.Contains("== Dialog_StuffFilter ==", Play("click Material filter: off"));
			// "outside" matches no widget, so the click stays unused, the dialog closes as if
			// clicked outside, and the storage window is drawn again.
			Assert.Contains("== StorageSettings ==", Play("click outside"));
		}

		[Fact]
		public void DialogTurnsOnTicksSavesCopiesAndPastes() {
			Play("zone Copy", "click Material filter: off");
			Assert.Contains("<Paste material filter (nothing copied)>", Play("click ..."));
			Assert.Contains("== FloatMenu ==", Play("click Paste material filter (nothing copied)"));
			// The float menu closes on a click outside, since it sets closeOnClickedOutside.
			Play("click outside");
			Assert.Contains("[x] Enable material filter", Play("click Enable material filter"));
			Assert.Contains("  [x] cloth", Play("click cloth"));
			Assert.Contains("Material filter copied.", Play("click ...", "click Copy material filter"));
			Assert.Contains("<Material filter: on>", Play("click Save"));

			Play("zone Paste", "click Material filter: off", "click Enable material filter");
			Assert.Contains("  [x] cloth", Play("click ...", "click Paste material filter"));
			Play("click Save");
			Assert.Equal("accepted", Answer("Apparel_Shirt stuff=Cloth"));
			Assert.Equal("rejected", Answer("Apparel_Shirt stuff=Leather_Cow"));
		}

		[Fact]
		public void ThingIsJudgedByDefRangesSpecialFiltersThenMaterial() {
			MaterialFilter("Rules", "steel", "potatoes");
			Assert.Equal("accepted", Answer("MeleeWeapon_Knife stuff=BlocksGranite"));
			Assert.Equal("accepted", Answer("ComponentIndustrial"));
			Assert.Equal("accepted", Answer("MealSimple ingredients=RawPotatoes"));
			Assert.Equal("rejected", Answer("MealSimple ingredients=RawPotatoes,Meat_Cow"));

			SetRange("Rules", "allowedHitPointsPercents", new FloatRange(0.5f, 1f));
			SetRange("Rules", "allowedQualities", new QualityRange(QualityCategory.Good, QualityCategory.Legendary));
			// 50/100 gives 0.50, inside 0.5~1; 49/100 gives 0.49, outside it even with the small
			// tolerance of IncludesEpsilon.
			Assert.Equal("accepted", Answer("Apparel_Shirt stuff=Steel hp=50/100 quality=Good"));
			Assert.Equal("rejected", Answer("Apparel_Shirt stuff=Steel hp=49/100 quality=Good"));
			Assert.Equal("rejected", Answer("Apparel_Shirt stuff=Steel quality=Poor"));
			// With no quality given, the check uses Normal, which is below Good.
			Assert.Equal("rejected", Answer("Apparel_Shirt stuff=Steel"));

			// Unticking damaged disallows that special filter, so a knife at 99/100 hit points,
			// inside the range, is still rejected because 99 is below 100.
			Play("click damaged");
			Assert.Equal("rejected", Answer("MeleeWeapon_Knife stuff=Steel hp=99/100"));
		}

		[Fact]
		public void SaveAndLoadKeepTheMaterialFilter() {
			MaterialFilter("Saved", "steel");
			SetRange("Saved", "allowedHitPointsPercents", new FloatRange(0.5f, 1f));
			Play("zone Plain");
			string file = Path.GetTempFileName();
			ThingFilter saved = Game.zones["Saved"];
			Play("save " + file);
			string text = File.ReadAllText(file);
			// A granite entry is written into the saved material list ahead of its first item, so
			// accepting granite after load shows the list is read back from the file.
			int material = text.IndexOf("<li>", text.IndexOf("<extraStuffFiltration>", text.IndexOf("<Saved>")));
			File.WriteAllText(file, text.Insert(material, "<li>BlocksGranite</li>"));
			Play("load " + file);

			// Loading builds a new filter through Scribe_Deep rather than filling the old one.
			Assert.NotSame(saved, Game.zones["Saved"]);
			Assert.Contains("<Material filter: on>", Play("zone Saved"));
			Assert.Equal("accepted", Answer("MeleeWeapon_Knife stuff=Steel"));
			Assert.Equal("rejected", Answer("MeleeWeapon_Knife stuff=WoodLog"));
			Assert.Equal("accepted", Answer("MeleeWeapon_Knife stuff=BlocksGranite"));
			// 40/100 is 0.4, below the reloaded 0.5~1 range, so the hit point range survived the
			// save as well.
			Assert.Equal("rejected", Answer("MeleeWeapon_Knife stuff=Steel hp=40/100"));
			Assert.Contains("<Material filter: off>", Play("zone Plain"));
		}
	}
}
