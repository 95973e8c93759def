// A stand-in for the game's windows and widgets; it is not the game. Nothing is drawn: each widget
// prints one line to the console as it is drawn, and a click names the label of the widget it hits.
namespace Verse {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using RimWorld;
	using UnityEngine;

	public enum GameFont { Tiny, Small, Medium }

	public static class Text {
		public static GameFont Font { get; set; }
	}

	public static class TooltipHandler {
		/// <summary>
		/// Tooltips are dropped here, while the game shows the text when the mouse is over the
		/// rect.
		/// </summary>
		public static void TipRegion(Rect rect, string text) { }
	}

	public static class Messages {
		public static void Message(string text, MessageTypeDef type) { Console.WriteLine("Message: " + text); }
	}

	public static class Find {
		public static WindowStack WindowStack = new WindowStack();
	}

	public abstract class Window {
		public bool closeOnClickedOutside;
		public SoundDef soundClose;

		public virtual Vector2 InitialSize { get { return new Vector2(500f, 500f); } }
		protected virtual float Margin { get { return 18f; } }

		public abstract void DoWindowContents(Rect inRect);

		/// <summary>
		/// doCloseSound is ignored and no sound plays; the window only leaves the stack.
		/// </summary>
		public virtual void Close(bool doCloseSound = true) {
			Find.WindowStack.windows.Remove(this);
		}

		internal void Draw() {
			Widgets.Print("== " + GetType().Name + " ==");
			DoWindowContents(new Rect(Margin, Margin, InitialSize.x - 2f * Margin, InitialSize.y - 2f * Margin));
		}
	}

	public class WindowStack {
		internal List<Window> windows = new List<Window>();

		public void Add(Window window) { windows.Add(window); }

		/// <summary>A layout pass, then a repaint pass that prints what the top window shows.</summary>
		internal void Draw() {
			Pass(EventType.Layout);
			Pass(EventType.Repaint);
		}

		/// <summary>A click on no widget of the top window is a click outside it.</summary>
		internal void Click(string label) {
			Window top = windows.LastOrDefault();
			Widgets.click = label;
			Pass(EventType.MouseDown);
			if (Widgets.click != null && top != null && top.closeOnClickedOutside) { top.Close(); }
			Widgets.click = null;
			Draw();
		}

		void Pass(EventType type) {
			// Unity sets Event.current for each event itself; here each pass sets its type, and
			// only the repaint pass prints.
			Event.current.type = type;
			Widgets.mute = type != EventType.Repaint;
			if (windows.Count > 0) { windows.Last().Draw(); }
		}
	}

	public static class Widgets {
		internal static string click;
		internal static bool mute;

		internal static void Print(string line) {
			if (!mute) { Console.WriteLine(line); }
		}

		internal static bool Clicked(string line, string label) {
			Print(line);
			if (click != label) { return false; }
			click = null;
			return true;
		}

		public static bool ButtonText(Rect rect, string label, bool drawBackground, bool doMouseoverSound, bool active) {
			// As in the game, an inactive button returns false, but here it still uses up the
			// click, so no later widget can take that label.
			return Clicked("<" + label + ">", label) && active;
		}

		public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled) {
			if (Clicked((checkOn ? "[x] " : "[ ] ") + label, label) && !disabled) { checkOn = !checkOn; }
		}

		public static void DrawMenuSection(Rect rect) { }
		/// <summary>
		/// Nothing is clipped or scrolled here: every row inside prints whatever the scroll
		/// position, unlike the game's scroll view.
		/// </summary>
		public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars) { }
		public static void EndScrollView() { }
	}

	public enum MenuOptionPriority { Default }

	public class FloatMenuOption {
		internal string label;
		internal Action action;

		/// <summary>A null action makes a disabled option.</summary>
		public FloatMenuOption(string label, Action action, MenuOptionPriority priority, Action mouseoverGuiAction, Thing revalidateClickTarget) {
			this.label = label;
			this.action = action;
		}
	}

	public class FloatMenu : Window {
		List<FloatMenuOption> options;

		public FloatMenu(List<FloatMenuOption> options) {
			this.options = options;
			this.closeOnClickedOutside = true;
		}

		public override void DoWindowContents(Rect inRect) {
			foreach (var option in options) {
				if (Widgets.ButtonText(inRect, option.label, true, false, option.action != null)) {
					option.action();
					Close();
				}
			}
		}
	}

	/// <summary>The tree of categories under a node, each def a checkbox row, indented by depth.</summary>
	public class Listing_TreeThingFilter {
		ThingFilter filter, parentFilter;
		IEnumerable<ThingDef> forceHiddenDefs;
		IEnumerable<SpecialThingFilterDef> forceHiddenFilters;

		public float CurHeight { get; private set; }

		public Listing_TreeThingFilter(ThingFilter filter, ThingFilter parentFilter, IEnumerable<ThingDef> forceHiddenDefs, IEnumerable<SpecialThingFilterDef> forceHiddenFilters, List<ThingDef> suppressSmallVolumeTags) {
			this.filter = filter;
			this.parentFilter = parentFilter;
			this.forceHiddenDefs = forceHiddenDefs;
			this.forceHiddenFilters = forceHiddenFilters;
		}

		public void Begin(Rect rect) { CurHeight = 0f; }
		public void End() { }

		/// <summary>
		/// openMask is ignored here, so every category prints expanded, while the game shows only
		/// the open ones.
		/// </summary>
		public void DoCategoryChildren(TreeNode_ThingCategory node, int indentLevel, int openMask, bool isRoot) {
			string indent = new string(' ', indentLevel * 2);
			if (isRoot) {
				foreach (var sf in DefDatabase<SpecialThingFilterDef>.AllDefs.Where(f => (forceHiddenFilters == null || !forceHiddenFilters.Contains(f)) && (parentFilter == null || parentFilter.Allows(f)))) {
					bool on = filter.Allows(sf);
					if (Row(indent, sf.label, on)) { filter.SetAllow(sf, !on); }
				}
			}
			foreach (var cat in DefDatabase<ThingCategoryDef>.AllDefs.Where(c => c.parent == node.catDef && DefDatabase<ThingDef>.AllDefs.Any(d => d.IsWithinCategory(c) && Visible(d)))) {
				CurHeight += 22f;
				Widgets.Print(indent + cat.label);
				DoCategoryChildren(new TreeNode_ThingCategory(cat), indentLevel + 1, openMask, false);
			}
			foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => d.thingCategories.Contains(node.catDef) && Visible(d))) {
				bool on = filter.Allows(def);
				if (Row(indent, def.label, on)) { filter.SetAllow(def, !on); }
			}
		}

		bool Visible(ThingDef def) {
			return (forceHiddenDefs == null || !forceHiddenDefs.Contains(def)) && (parentFilter == null || parentFilter.Allows(def));
		}

		bool Row(string indent, string label, bool on) {
			CurHeight += 22f;
			return Widgets.Clicked(indent + (on ? "[x] " : "[ ] ") + label, label);
		}
	}

	public static class ThingFilterUI {
		private static float viewHeight;

		/// <summary>The game's own filter window: Clear all, Allow all, the ranges and the tree.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DoThingFilterConfigWindow(Rect rect, ref Vector2 scrollPosition, ThingFilter filter, ThingFilter parentFilter = null, int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null, List<ThingDef> suppressSmallVolumeTags = null) {
			if (Widgets.ButtonText(rect, "ClearAll".Translate(), true, false, true)) {
				filter.SetDisallowAll(forceHiddenDefs, forceHiddenFilters);
			}
			if (Widgets.ButtonText(rect, "AllowAll".Translate(), true, false, true)) {
				filter.SetAllowAll(parentFilter);
			}
			float y = 0f;
			DrawHitPointsFilterConfig(ref y, rect.width, filter);
			DrawQualityFilterConfig(ref y, rect.width, filter);
			var listing = new Listing_TreeThingFilter(filter, parentFilter, forceHiddenDefs, forceHiddenFilters, suppressSmallVolumeTags);
			listing.Begin(rect);
			listing.DoCategoryChildren(parentFilter == null ? ThingCategoryNodeDatabase.RootNode : parentFilter.DisplayRootCategory, 0, openMask, true);
			listing.End();
			viewHeight = y + listing.CurHeight;
		}

		private static void DrawHitPointsFilterConfig(ref float y, float width, ThingFilter filter) {
			if (filter.allowedHitPointsConfigurable) {
				Widgets.Print("Hit points: " + filter.AllowedHitPointsPercents);
				y += 26f;
			}
		}

		private static void DrawQualityFilterConfig(ref float y, float width, ThingFilter filter) {
			if (filter.allowedQualitiesConfigurable) {
				Widgets.Print("Quality: " + filter.AllowedQualityLevels);
				y += 26f;
			}
		}
	}
}
