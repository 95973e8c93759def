/*
 * Links client ThingFilters to their stuff-level server filters through two parallel lists matched
 * by index. A table maps each raw resource, textile and raw food def to the clients that exclude
 * it. Register, DeRegister and SubmitChange keep the lists and the table in step. Allows reads
 * only the table, so a server change has no effect until it is pushed through them. The static
 * constructor builds the parent filter and def sets the dialog uses, ExposeData saves and restores
 * links, and the clipboard holds copies of server filters.
 */
namespace StuffFilter {
	using System.Collections.Generic;
	using System.Linq;
	using RimWorld;
	using Verse;

	static class Static {
		/// <summary>
		/// client thingFilter list - we keep a key-value list as linked `server` settings
		/// </summary>
		static List<ThingFilter> registeredClients = new List<ThingFilter>();
		/// <summary>
		/// Shares indexes with registeredClients; every add and remove changes both lists together.
		/// </summary>
		static List<ThingFilter> registeredServers = new List<ThingFilter>();
		static readonly string labelStr = "extraStuffFiltration";

		// Create a hash table to shrink lookup time
		// ThingDef returns the List containing all configured filters, search list
		static Dictionary<ThingDef, List<ThingFilter>> hashedDefLookup;
		/// <summary>
		/// These are the keys of hashedDefLookup; a def outside it never restricts anything in
		/// Allows.
		/// </summary>
		static List<ThingDef> listedDef;

		public static ThingFilter ResourceParentFilter;
		static TreeNode_ThingCategory ResourceCategoryNode;

		public static List<ThingDef> SmallVolumeDefs;
		public static HashSet<ThingDef> HiddenDefs;

		static ThingFilter clipboard = null;

		/// <summary>
		/// Allows sets this and IngredientAllows reads it straight after, so IngredientAllows must
		/// run only after Allows has set it.
		/// </summary>
		static CompIngredients compcache;

		static ThingFilter EmptyFilter {
			get { return new ThingFilter(); }
		}

		static Static() {
			var catTextile = DefDatabase<ThingCategoryDef>.GetNamed("Textiles");
			var catRawFood = DefDatabase<ThingCategoryDef>.GetNamed("FoodRaw");

			ResourceCategoryNode = ThingCategoryNodeDatabase.RootNode;
			ResourceParentFilter = new ThingFilter();
			ResourceParentFilter.DisplayRootCategory = ResourceCategoryNode;
			ResourceParentFilter.allowedHitPointsConfigurable = false;
			ResourceParentFilter.allowedQualitiesConfigurable = false;
			// Everything is disallowed first so that only the three categories below stay allowed.
			// Used as a parent, this filter limits what Allow All can enable in the dialog.
			ResourceParentFilter.SetDisallowAll(null, null);
			ResourceParentFilter.SetAllow(ThingCategoryDefOf.ResourcesRaw, true, null, null);
			ResourceParentFilter.SetAllow(catTextile, true, null, null);
			ResourceParentFilter.SetAllow(catRawFood, true, null, null);
			SmallVolumeDefs = DefDatabase<ThingDef>.AllDefs.Where(x => x.smallVolume).ToList();
			// additional def filter
			listedDef = DefDatabase<ThingDef>.AllDefs
				.Where(x => x.IsWithinCategory(ThingCategoryDefOf.ResourcesRaw))
				.Concat(DefDatabase<ThingDef>.AllDefs.Where(x => x.IsWithinCategory(catTextile)))
				.Concat(DefDatabase<ThingDef>.AllDefs.Where(x => x.IsWithinCategory(catRawFood))).ToList();
			// filling in the lookup table with list size many empty Lists
			hashedDefLookup = new Dictionary<ThingDef, List<ThingFilter>>(listedDef.Count);
			// dup-avoiding
			listedDef = listedDef.Distinct().ToList();
			for (int i = 0; i < listedDef.Count; i++) {
				hashedDefLookup.Add(listedDef[i], new List<ThingFilter>(8));
			}
			// Every def outside the three categories, so the dialog's tree hides them.
			HiddenDefs = new HashSet<ThingDef>(DefDatabase<ThingDef>.AllDefsListForReading.Where(x => !listedDef.Contains(x)));

		}

		public static void Register(ThingFilter client, ThingFilter server) {
			var idx = registeredClients.IndexOf(client);
			if (idx < 0) {
				registeredClients.Add(client);
				registeredServers.Add(server);
				InitHashedLookup(client, server);
			} else {
				// An already linked client gets its server replaced and its entries rebuilt,
				// instead of a second pair.
				SubmitChange(client, server);
			}
		}
		public static void DeRegister(ThingFilter client) {
			var idx = registeredClients.IndexOf(client);
			if (idx > -1) {
				registeredClients.RemoveAt(idx);
				registeredServers.RemoveAt(idx);
				// Removes the client from every table list, so Allows stops rejecting anything for
				// it.
				InitHashedLookup(client, true);
			}
		}

		public static bool HasServer(ThingFilter client) {
			return registeredClients.IndexOf(client) > -1;
		}

		public static ThingFilter GetServer(ThingFilter client) {
			var idx = registeredClients.IndexOf(client);
			if (idx >= 0) {
				return registeredServers[idx];
			} else {
				// This filter is not stored; it is linked only if later passed to Register.
				return new ThingFilter();
			}
		}

		/// <summary>
		/// check ThingDef full search list as the key, parent filter in values
		/// </summary>
		/// <param name="client">client side filter</param>
		/// <param name="removeMode">Act as expunge</param>
		static void InitHashedLookup(ThingFilter client, bool removeMode) {
			// Each call walks every key, so the cost grows with the number of listed defs.
			foreach(var pair in hashedDefLookup) {
				if (removeMode) {
					pair.Value.Remove(client);
				} else {
					pair.Value.Add(client);
				}
			}
		}
		/// <summary>
		/// Rebuilds one client's entries: first removes it everywhere, then re-adds and strips it
		/// again, so it ends up listed only under the defs its server allows. Allowed defs outside
		/// the table are skipped.
		/// </summary>
		static void InitHashedLookup(ThingFilter client, ThingFilter server) {
			// Clearing first keeps the client from being listed twice. Example: with keys Steel,
			// Wood and Cloth and a server that allows only Wood, the client ends up listed under
			// Steel and Cloth.
			InitHashedLookup(client, true);
			InitHashedLookup(client, false);
			foreach (var thdef in server.AllowedThingDefs) {
				// currently we are doing reverse stuff
				if (hashedDefLookup.ContainsKey(thdef)) {
					hashedDefLookup[thdef].Remove(client); // we disallow it
				}
			}
		}

		public static void SubmitChange(ThingFilter client, ThingFilter newcfg) {
			var idx = registeredClients.IndexOf(client);
			if (idx < 0) { return; }
			// The server is replaced, not copied into; later edits to the same object reach the
			// table only through another SubmitChange.
			registeredServers[idx] = newcfg;
			InitHashedLookup(client, newcfg);
		}

		/// <summary>
		/// Hides the hit-point and quality settings and shows the tree from the root; a parent
		/// filter still limits what is listed.
		/// </summary>
		public static void WipeConfigurable(this ThingFilter filter) {
			filter.DisplayRootCategory = ResourceCategoryNode;
			filter.allowedQualitiesConfigurable = false;
			filter.allowedHitPointsConfigurable = false;
		}

		public static void SetClipboard(ThingFilter item) {
			var fcp = new ThingFilter();
			WipeConfigurable(fcp);
			// Copies the allowances so later edits to the source don't reach the clipboard;
			// GetClipboard copies again, so each paste gets its own object.
			fcp.CopyAllowancesFrom(item);
			clipboard = fcp;
		}
		public static bool HasClipboard() {
			return clipboard != null;
		}
		public static ThingFilter GetClipboard() {
			if (clipboard == null) { return null; }
			var fcp = new ThingFilter();
			WipeConfigurable(fcp);
			fcp.CopyAllowancesFrom(clipboard);
			return fcp;
		}

		public static void ExposeData(ThingFilter client) {
			ThingFilter server = null;
			if (Scribe.mode == LoadSaveMode.LoadingVars) {
				// Loading game
				Scribe_Deep.Look<ThingFilter>(ref server, labelStr, new object[0]);
				// A save without this node leaves server null, and the client stays unlinked.
				if (server == null) { return; }
				Register(client, server);
			} else if (Scribe.mode == LoadSaveMode.Saving) {
				// Saving game
				var idx = registeredClients.IndexOf(client);
				// Unlinked clients write nothing under this label.
				if (idx > -1) {
					server = registeredServers[idx];
					Scribe_Deep.Look<ThingFilter>(ref server, labelStr, new object[0]);
				}
			}
		}

		public static bool Allows(ThingFilter filter, Thing thing) {
			compcache = thing.TryGetComp<CompIngredients>();
			if (compcache == null) {
				// Things made from stuff are allowed unless their stuff is a table key listing
				// this client. Example: a steel chair is rejected by a client listed under Steel,
				// and a thing with no stuff passes.
				return thing.Stuff == null || !hashedDefLookup.ContainsKey(thing.Stuff)
						|| !hashedDefLookup[thing.Stuff].Contains(filter);
			} else {
				return IngredientAllows(filter);
			}
		}

		private static bool IngredientAllows(ThingFilter filter) {
			for (int i = 0; i < compcache.ingredients.Count; i++) {
				// One excluded ingredient is enough to reject the thing; an empty ingredient list
				// passes.
				if (hashedDefLookup.ContainsKey(compcache.ingredients[i]) && hashedDefLookup[compcache.ingredients[i]].Contains(filter)) {
					return false;
				}
			}
			return true;
		}
	}
}
