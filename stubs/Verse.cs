// A stand-in for the game's own types that the mod calls: defs, things, filters and saving.
// It is not the game; members do only what the mod, the stand-in's start and its commands need.
namespace Verse {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Xml.Linq;
	using RimWorld;
	using UnityEngine;

	[AttributeUsage(AttributeTargets.Class)]
	public class StaticConstructorOnStartup : Attribute { }

	public static class Log {
		public static void Message(string text) { Console.WriteLine(text); }
		public static void Error(string text) { Console.WriteLine("Error: " + text); }
	}

	public static class LongEventHandler {
		internal static Queue<Action> queued = new Queue<Action>();

		/// <summary>
		/// textKey, doAsynchronously and exceptionHandler are ignored: the action only joins a
		/// queue that Game.Start drains in order, whereas the game shows the text, can run the
		/// action on another thread and hands its exceptions to the handler.
		/// </summary>
		public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler) {
			queued.Enqueue(action);
		}
	}

	public static class Translator {
		internal static Dictionary<string, string> keyed = new Dictionary<string, string>();

		public static string Translate(this string key) {
			string text;
			return keyed.TryGetValue(key, out text) ? text : key;
		}
	}

	public class Def {
		public string defName, label;
	}

	public class ThingCategoryDef : Def {
		public ThingCategoryDef parent;
	}

	public class ThingDef : Def {
		public bool useHitPoints, smallVolume, hasQuality;
		public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();

		public bool IsWithinCategory(ThingCategoryDef category) {
			foreach (var cat in thingCategories) {
				for (var c = cat; c != null; c = c.parent) {
					if (c == category) { return true; }
				}
			}
			return false;
		}

		public bool FollowQualityThingFilter() { return hasQuality; }
	}

	public abstract class SpecialThingFilterWorker {
		public abstract bool Matches(Thing t);
	}

	public class SpecialThingFilterDef : Def {
		public SpecialThingFilterWorker Worker;
	}

	public class SoundDef : Def { }

	public class MessageTypeDef : Def { }

	public static class DefDatabase<T> where T : Def {
		static List<T> defs = new List<T>();

		public static IEnumerable<T> AllDefs { get { return defs; } }
		public static List<T> AllDefsListForReading { get { return defs; } }

		public static void Add(T def) { defs.Add(def); }

		public static T GetNamed(string defName) {
			T def = defs.Find(d => d.defName == defName);
			if (def == null) { Log.Error("No " + typeof(T).Name + " named " + defName); }
			return def;
		}
	}

	public class TreeNode_ThingCategory {
		public ThingCategoryDef catDef;

		public TreeNode_ThingCategory(ThingCategoryDef catDef) { this.catDef = catDef; }
	}

	public static class ThingCategoryNodeDatabase {
		public static TreeNode_ThingCategory RootNode;
	}

	public class ThingComp { }

	public class Thing {
		public ThingDef def, Stuff;
		public int HitPoints = 100, MaxHitPoints = 100;
		public List<ThingComp> comps = new List<ThingComp>();
		internal QualityCategory? quality;

		public T TryGetComp<T>() where T : ThingComp {
			return comps.OfType<T>().FirstOrDefault();
		}

		public bool TryGetQuality(out QualityCategory qc) {
			qc = quality ?? QualityCategory.Normal;
			return quality.HasValue;
		}
	}

	public static class GenMath {
		public static float RoundedHundredth(float f) { return (float)Math.Round(f * 100f) / 100f; }
	}

	public struct FloatRange {
		public float min, max;

		public FloatRange(float min, float max) {
			this.min = min;
			this.max = max;
		}

		public bool IncludesEpsilon(float f) { return f >= min - 1E-05f && f <= max + 1E-05f; }

		public override string ToString() { return min + "~" + max; }

		public static FloatRange FromString(string s) {
			string[] parts = s.Split('~');
			return new FloatRange(float.Parse(parts[0]), float.Parse(parts[1]));
		}
	}

	public interface IExposable {
		void ExposeData();
	}

	public class ThingFilter : IExposable {
		private List<SpecialThingFilterDef> disallowedSpecialFilters = new List<SpecialThingFilterDef>();
		private HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();
		private FloatRange allowedHitPointsPercents = new FloatRange(0f, 1f);
		private QualityRange allowedQualities = QualityRange.All;
		public bool allowedHitPointsConfigurable = true;
		public bool allowedQualitiesConfigurable = true;

		public TreeNode_ThingCategory DisplayRootCategory { get; set; }
		public IEnumerable<ThingDef> AllowedThingDefs { get { return allowedDefs; } }
		internal FloatRange AllowedHitPointsPercents { get { return allowedHitPointsPercents; } }
		internal QualityRange AllowedQualityLevels { get { return allowedQualities; } }

		public bool Allows(ThingDef def) { return allowedDefs.Contains(def); }

		internal bool Allows(SpecialThingFilterDef filter) { return !disallowedSpecialFilters.Contains(filter); }

		internal void SetAllow(ThingDef def, bool allow) {
			if (allow) { allowedDefs.Add(def); } else { allowedDefs.Remove(def); }
		}

		internal void SetAllow(SpecialThingFilterDef filter, bool allow) {
			disallowedSpecialFilters.Remove(filter);
			if (!allow) { disallowedSpecialFilters.Add(filter); }
		}

		/// <summary>
		/// exceptedFilters is ignored and only defs change here; the game's version also sets the
		/// special filters that belong to the category.
		/// </summary>
		public void SetAllow(ThingCategoryDef category, bool allow, IEnumerable<ThingDef> exceptedDefs, IEnumerable<SpecialThingFilterDef> exceptedFilters) {
			foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => d.IsWithinCategory(category) && (exceptedDefs == null || !exceptedDefs.Contains(d)))) {
				SetAllow(def, allow);
			}
		}

		public void SetDisallowAll(IEnumerable<ThingDef> exceptedDefs, IEnumerable<SpecialThingFilterDef> exceptedFilters) {
			allowedDefs.RemoveWhere(d => exceptedDefs == null || !exceptedDefs.Contains(d));
			foreach (var filter in DefDatabase<SpecialThingFilterDef>.AllDefs.Where(f => exceptedFilters == null || !exceptedFilters.Contains(f))) {
				SetAllow(filter, false);
			}
		}

		public void SetAllowAll(ThingFilter parentFilter) {
			foreach (var def in DefDatabase<ThingDef>.AllDefs.Where(d => parentFilter == null || parentFilter.Allows(d))) {
				SetAllow(def, true);
			}
			disallowedSpecialFilters.RemoveAll(f => parentFilter == null || parentFilter.Allows(f));
		}

		public void CopyAllowancesFrom(ThingFilter other) {
			allowedDefs = new HashSet<ThingDef>(other.allowedDefs);
			disallowedSpecialFilters = new List<SpecialThingFilterDef>(other.disallowedSpecialFilters);
			allowedHitPointsPercents = other.allowedHitPointsPercents;
			allowedQualities = other.allowedQualities;
		}

		/// <summary>The game's own check, without materials: def, hit points, quality, special filters.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Allows(Thing t) {
			QualityCategory qc;
			if (!Allows(t.def)
				|| t.def.useHitPoints && !allowedHitPointsPercents.IncludesEpsilon(Mathf.Clamp01(GenMath.RoundedHundredth((float)t.HitPoints / t.MaxHitPoints)))
				|| t.def.FollowQualityThingFilter() && !allowedQualities.Includes(t.TryGetQuality(out qc) ? qc : QualityCategory.Normal)) {
				return false;
			}
			return !disallowedSpecialFilters.Any(f => f.Worker.Matches(t));
		}

		/// <summary>The game's own save and load, without the material filter.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ExposeData() {
			Scribe_Collections.Look(ref disallowedSpecialFilters, "disallowedSpecialFilters", LookMode.Def);
			Scribe_Collections.Look(ref allowedDefs, "allowedDefs", LookMode.Def);
			Scribe_Values.Look(ref allowedHitPointsPercents, "allowedHitPointsPercents", default(FloatRange), false);
			Scribe_Values.Look(ref allowedQualities, "allowedQualityLevels", default(QualityRange), false);
		}
	}

	public enum LoadSaveMode { Inactive, Saving, LoadingVars }

	public enum LookMode { Undefined, Value, Deep, Def }

	/// <summary>Writes and reads an XML file: each Look works on the node of the object being exposed.</summary>
	public static class Scribe {
		public static LoadSaveMode mode;
		internal static XElement node;

		internal static void Within(LoadSaveMode newMode, XElement element, Action expose) {
			LoadSaveMode oldMode = mode;
			XElement oldNode = node;
			mode = newMode;
			node = element;
			expose();
			mode = oldMode;
			node = oldNode;
		}
	}

	public static class Scribe_Values {
		/// <summary>Values are written as text and parsed back by their type's FromString.</summary>
		public static void Look<T>(ref T value, string label, T defaultValue, bool forceSave) {
			if (Scribe.mode == LoadSaveMode.Saving) {
				if (forceSave || !Equals(value, defaultValue)) { Scribe.node.Add(new XElement(label, value.ToString())); }
			} else if (Scribe.mode == LoadSaveMode.LoadingVars) {
				XElement e = Scribe.node.Element(label);
				// Only types with a public static FromString load back this way, such as
				// FloatRange and QualityRange; the game also parses numbers, strings and other
				// plain values.
				value = e == null ? defaultValue : (T)typeof(T).GetMethod("FromString").Invoke(null, new object[] { e.Value });
			}
		}
	}

	/// <summary>Collections of defs, written by defName and found again in the DefDatabase on load.</summary>
	public static class Scribe_Collections {
		/// <summary>
		/// lookMode and ctorArgs are ignored and items are always handled as defs by defName; the
		/// game can also save plain values and deep-saved objects in a list.
		/// </summary>
		public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs) {
			List<T> loaded = Defs(list, label);
			if (Scribe.mode == LoadSaveMode.LoadingVars) { list = loaded; }
		}

		public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode) {
			List<T> loaded = Defs(set, label);
			if (Scribe.mode == LoadSaveMode.LoadingVars) { set = loaded == null ? null : new HashSet<T>(loaded); }
		}

		static List<T> Defs<T>(IEnumerable<T> defs, string label) {
			if (Scribe.mode == LoadSaveMode.Saving && defs != null) {
				Scribe.node.Add(new XElement(label, defs.Select(d => new XElement("li", ((Def)(object)d).defName))));
			}
			XElement e = Scribe.mode == LoadSaveMode.LoadingVars ? Scribe.node.Element(label) : null;
			if (e == null) { return null; }
			var getNamed = typeof(DefDatabase<>).MakeGenericType(typeof(T)).GetMethod("GetNamed");
			return e.Elements("li").Select(li => (T)getNamed.Invoke(null, new object[] { li.Value })).ToList();
		}
	}

	public static class Scribe_Deep {
		/// <summary>The target gets a node of its own; on load it is made new and reads from that node.</summary>
		public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable {
			if (Scribe.mode == LoadSaveMode.Saving && target != null) {
				var e = new XElement(label);
				Scribe.node.Add(e);
				Scribe.Within(Scribe.mode, e, target.ExposeData);
			} else if (Scribe.mode == LoadSaveMode.LoadingVars) {
				XElement e = Scribe.node.Element(label);
				// Exactly T is made here from ctorArgs; the game can record a subclass in the
				// saved node and rebuild that type instead.
				target = e == null ? default(T) : (T)Activator.CreateInstance(typeof(T), ctorArgs);
				if (e != null) { Scribe.Within(Scribe.mode, e, target.ExposeData); }
			}
		}
	}
}

namespace RimWorld {
	using System.Collections.Generic;
	using Verse;

	public class CompIngredients : ThingComp {
		public List<ThingDef> ingredients = new List<ThingDef>();
	}

	public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

	public struct QualityRange {
		public QualityCategory min, max;

		public QualityRange(QualityCategory min, QualityCategory max) {
			this.min = min;
			this.max = max;
		}

		public static QualityRange All { get { return new QualityRange(QualityCategory.Awful, QualityCategory.Legendary); } }

		public bool Includes(QualityCategory q) { return q >= min && q <= max; }

		public static bool operator ==(QualityRange a, QualityRange b) { return a.min == b.min && a.max == b.max; }
		public static bool operator !=(QualityRange a, QualityRange b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is QualityRange && this == (QualityRange)obj; }
		public override int GetHashCode() { return (int)min * 8 + (int)max; }

		public override string ToString() { return min + "~" + max; }

		public static QualityRange FromString(string s) {
			string[] parts = s.Split('~');
			return new QualityRange((QualityCategory)System.Enum.Parse(typeof(QualityCategory), parts[0]), (QualityCategory)System.Enum.Parse(typeof(QualityCategory), parts[1]));
		}
	}

	public static class ThingCategoryDefOf {
		public static ThingCategoryDef ResourcesRaw { get { return DefDatabase<ThingCategoryDef>.GetNamed("ResourcesRaw"); } }
	}

	public static class SoundDefOf {
		public static SoundDef TabClose = new SoundDef { defName = "TabClose" };
	}

	public static class MessageTypeDefOf {
		public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
		public static MessageTypeDef TaskCompletion = new MessageTypeDef { defName = "TaskCompletion" };
	}
}
