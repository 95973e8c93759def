/*
 * Stands in for three vanilla ThingFilter routines that DetourInjectorCompact redirects here:
 * drawing the filter panel, saving and loading, and the per-thing Allows check. Private members of
 * ThingFilterUI and ThingFilter are reached through reflection handles resolved once when the type
 * initializes. Each routine repeats the vanilla steps and then hands off to Static, which adds the
 * stuff layer. The panel gets a button that opens Dialog_StuffFilter, saving writes the linked
 * server filter, and Allows rejects things whose stuff or ingredients the linked filter excludes.
 */
namespace StuffFilter {
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using Verse;
	using UnityEngine;
	using RimWorld;

	static class FilterTabMethods {
		private static readonly string CopyrightStr = "StuffFilter B18,ixvenor,Baidu Tieba&Ludeon forum";

		static BindingFlags bflagst = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
		static FieldInfo viewHeight = typeof(ThingFilterUI).GetField("viewHeight", bflagst);
		static MethodInfo DrawHitPointsFilterConfig = typeof(ThingFilterUI).GetMethod("DrawHitPointsFilterConfig", bflagst);
		static MethodInfo DrawQualityFilterConfig = typeof(ThingFilterUI).GetMethod("DrawQualityFilterConfig", bflagst);

		public static void DoThingFilterConfigWindow(Rect rect, ref Vector2 scrollPosition, ThingFilter filter, ThingFilter parentFilter = null, int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null, List<ThingDef> suppressSmallVolumeTags = null, bool notDrawExtraBtn = false) {
			// Always passes true, so every panel drawn through this entry gets the third button;
			// Dialog_StuffFilter calls the internal version with false.
			DoThingFilterConfigWindowInternal(rect, ref scrollPosition, filter, parentFilter, openMask, forceHiddenDefs, forceHiddenFilters, suppressSmallVolumeTags, true);
		}
		internal static void DoThingFilterConfigWindowInternal(Rect rect, ref Vector2 scrollPosition, ThingFilter filter, ThingFilter parentFilter = null, int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null, List<ThingDef> suppressSmallVolumeTags = null, bool drawExtraBtn = true) {
			Widgets.DrawMenuSection(rect);
			Text.Font = GameFont.Tiny;
			float width = rect.width - 2;
			Rect leftButton, rightButton;

			if (drawExtraBtn) {
				// Three buttons share the width with 1-unit gaps. For rect.width 302, width is 300
				// and each button is (300-2)/3 ≈ 99.33, so the third ends at rect.x + 301, one
				// unit inside the frame.
				width = (width - 2f) / 3;
				// please notice the width shifts by 1 beginning from 3rd button
				leftButton = new Rect(rect.x + 1f, rect.y + 1f, width, 24f);
				rightButton = new Rect(leftButton.xMax + 1f, leftButton.y, width, 24f);
				Rect middleButton = new Rect(rightButton.xMax + 1f, leftButton.y, width, 24f);
				if (Widgets.ButtonText(middleButton, Static.HasServer(filter) ? "BtnAdvFilterOn".Translate() : "BtnAdvFilterOff".Translate(), true, false, true)) {
					Find.WindowStack.Add(new Dialog_StuffFilter(filter));
				}
			} else {
				width = width / 2f;
				leftButton = new Rect(rect.x + 1f, rect.y + 1f, width, 24f);
				// The right button takes whatever is left up to one unit from the edge. For
				// rect.width 302 the left button is 150 wide and the right one 149.
				rightButton = new Rect(leftButton.xMax + 1f, leftButton.y, rect.xMax - 1f - (leftButton.xMax + 1f), 24f);
			}
			if (Widgets.ButtonText(leftButton, "ClearAll".Translate(), true, false, true)) {
				filter.SetDisallowAll(forceHiddenDefs, forceHiddenFilters);
			}
			if (Widgets.ButtonText(rightButton, "AllowAll".Translate(), true, false, true)) {
				filter.SetAllowAll(parentFilter);
			}
			Text.Font = GameFont.Small;
			rect.yMin = leftButton.yMax;
			// viewHeight is ThingFilterUI's private static, so the scroll height comes from the
			// previous Layout pass and is shared with the vanilla panel.
			Rect viewRect = new Rect(0f, 0f, rect.width - 16f, (float)viewHeight.GetValue(null));
			Widgets.BeginScrollView(rect, ref scrollPosition, viewRect, true);
			float y = 2f;
			object[] hpFilter = new object[] { y, viewRect.width, filter};
			// Invoke writes the ref y argument back into the array. hpFilter[0] therefore holds
			// the y below the hit-point slider and feeds the quality drawer, whose new y is read
			// back from qFilter[0].
			DrawHitPointsFilterConfig.Invoke(null, hpFilter);
			object[] qFilter = new object[] { hpFilter[0], viewRect.width, filter };
			DrawQualityFilterConfig.Invoke(null, qFilter);
			y = (float)qFilter[0];
			float listingTop = y;
			// 9999 is only a large height so the listing is never clipped; the real height is read
			// from CurHeight afterwards.
			Rect r = new Rect(0f, y, viewRect.width, 9999f);
			Listing_TreeThingFilter listing = new Listing_TreeThingFilter(filter, parentFilter, forceHiddenDefs, forceHiddenFilters, suppressSmallVolumeTags);
			listing.Begin(r);
			TreeNode_ThingCategory rootNode = ThingCategoryNodeDatabase.RootNode;
			// A non-null parent supplies its own root; for example, the dialog passes
			// ResourceParentFilter, so only the resource tree is listed.
			if (parentFilter != null) {
				rootNode = parentFilter.DisplayRootCategory;
			}
			listing.DoCategoryChildren(rootNode, 0, openMask, true);
			listing.End();
			if (Event.current.type == EventType.Layout) {
				// Set only during Layout, so the height measured now sizes the scroll view on
				// later passes; the extra 90 leaves room below the list.
				viewHeight.SetValue(null, listingTop + listing.CurHeight + 90f);
			}
			Widgets.EndScrollView();
		}

		static BindingFlags bflag = BindingFlags.NonPublic | BindingFlags.Instance;
		static FieldInfo disallowedSpecialFilters = typeof(ThingFilter).GetField("disallowedSpecialFilters", bflag);
		static FieldInfo allowedDefs = typeof(ThingFilter).GetField("allowedDefs", bflag);
		static FieldInfo allowedHitPointsPercents = typeof(ThingFilter).GetField("allowedHitPointsPercents", bflag);
		static FieldInfo allowedQualities = typeof(ThingFilter).GetField("allowedQualities", bflag);

		public static void ExposeData(this ThingFilter This) {
			// Values are read into locals because Scribe needs ref variables and the fields are
			// private.
			var dsf = (List<SpecialThingFilterDef>)disallowedSpecialFilters.GetValue(This);
			var ad = (HashSet<ThingDef>)allowedDefs.GetValue(This);
			var ahpp = (FloatRange)allowedHitPointsPercents.GetValue(This);
			var aq = (QualityRange)allowedQualities.GetValue(This);

			Scribe_Collections.Look<SpecialThingFilterDef>(ref dsf, "disallowedSpecialFilters", LookMode.Def, new object[0]);
			Scribe_Collections.Look<ThingDef>(ref ad, "allowedDefs", LookMode.Undefined);
			Scribe_Values.Look<FloatRange>(ref ahpp, "allowedHitPointsPercents", default(FloatRange), false);
			Scribe_Values.Look<QualityRange>(ref aq, "allowedQualityLevels", default(QualityRange), false);

			// The locals are written back only when loading; when saving, the fields already hold
			// these values.
			if (Scribe.mode == LoadSaveMode.LoadingVars) {
				disallowedSpecialFilters.SetValue(This, dsf);
				allowedDefs.SetValue(This, ad);
				allowedHitPointsPercents.SetValue(This, ahpp);
				allowedQualities.SetValue(This, aq);
			}
			// Runs in every mode after the vanilla fields, so the linked server filter is saved
			// and loaded in the same block under its own node.
			Static.ExposeData(This);
		}

		public static bool Allows(this ThingFilter This, Thing t) {
			var dsfValue = (List<SpecialThingFilterDef>)disallowedSpecialFilters.GetValue(This);
			var aqValue = (QualityRange)allowedQualities.GetValue(This);

			// Rejections come in this order: def, hit points, quality, disallowed special filters,
			// then the stuff and ingredient layer. The first failure returns false.
			if (!This.Allows(t.def)) {
				return false;
			}
			if (t.def.useHitPoints) {
				var ahppValue = (FloatRange)allowedHitPointsPercents.GetValue(This);
				// Example: 37 of 50 hit points gives 0.74. Rounding to hundredths and clamping
				// keep the value in 0..1 before the range test with epsilon tolerance.
				float hitPointsFraction = (float)t.HitPoints / t.MaxHitPoints;
				hitPointsFraction = GenMath.RoundedHundredth(hitPointsFraction);
				if (!ahppValue.IncludesEpsilon(Mathf.Clamp01(hitPointsFraction))) {
					return false;
				}
			}
			// Skipped when every quality is allowed. A thing that follows quality filtering but
			// has no quality is judged as Normal.
			if (aqValue != QualityRange.All && t.def.FollowQualityThingFilter()) {
				QualityCategory qc;
				if (!t.TryGetQuality(out qc)) {
					qc = QualityCategory.Normal;
				}
				if (!aqValue.Includes(qc)) {
					return false;
				}
			}
			// Next step is our own to check special filters
			for (int i = 0; i < dsfValue.Count; i++) {
				if (dsfValue[i].Worker.Matches(t)) {
					return false;
				}
			}
			// Finally let me do something else
			return Static.Allows(This, t);
		}
	}

}
