/*
 * Edits the stuff filter linked to one client filter, in a small window. The constructor takes the
 * registered server filter or a fresh one, limits it to stuff-only display, and reads whether the
 * client is linked. The checkbox links or unlinks the pair at once. Tree edits go to the server
 * filter, and Static's lookup picks them up through SubmitChange when the window closes.
 */
namespace StuffFilter {
	using RimWorld;
	using System.Collections.Generic;
	using UnityEngine;
	using Verse;

	public class Dialog_StuffFilter : Window {
		private const float TopAreaHeight = 35f;

		private Vector2 scrollPosition;

		private ThingFilter subFilter;

		private ThingFilter clientFilter;

		private bool checkedOn;

		private static readonly float margain = 10f;

		private static readonly Vector2 WinSize = new Vector2(300 + margain*2f, 480 + margain*2f);

		public override Vector2 InitialSize {
			get {
				return WinSize;
			}
		}

		protected override float Margin {
			get { return margain; }
		}

		public Dialog_StuffFilter(ThingFilter client) {
			this.clientFilter = client;
			this.subFilter = Static.GetServer(client);
			Static.WipeConfigurable(subFilter);
			this.checkedOn = Static.HasServer(client);
			this.closeOnClickedOutside = true;
			this.soundClose = SoundDefOf.TabClose;
		}

		public override void DoWindowContents(Rect inRect) {
			GUI.BeginGroup(inRect);
			Text.Font = GameFont.Small;

			Rect checkbox = new Rect(0f, 0f, inRect.width, 29f);
			{
				// This is a copy, so a toggle shows up as a difference from the field after the
				// widget writes through ref; only a change does registration work.
				bool oldCheck = checkedOn;
				Widgets.CheckboxLabeled(checkbox, "LabelAdvFilterCheckBox".Translate(), ref oldCheck, false);
				if (oldCheck != this.checkedOn) {
					this.checkedOn = oldCheck;
					if (!oldCheck) {
						Static.DeRegister(this.clientFilter);
					} else {
						Static.Register(this.clientFilter, this.subFilter);
					}
				}
				TooltipHandler.TipRegion(checkbox, "TipAdvFilterCheckBox".Translate());
			}

			Rect rect = new Rect(0f, TopAreaHeight, inRect.width, inRect.height - 70f);
			// Passes false for drawExtraBtn, so the nested tree has no button that would open this
			// dialog again. ResourceParentFilter limits what Allow All can enable, and HiddenDefs
			// hides every def outside raw resources, textiles and raw food.
			FilterTabMethods.DoThingFilterConfigWindowInternal(rect, ref this.scrollPosition, this.subFilter, Static.ResourceParentFilter, 1, Static.HiddenDefs, null, Static.SmallVolumeDefs, false);

			Rect bottomLeft = new Rect(0f, rect.yMax + 5f, inRect.width - 30f - 3f, 30f);
			if (Widgets.ButtonText(bottomLeft, "Save".Translate(), true, false, true)) {
				this.Close(true);
			}

			if (Widgets.ButtonText(new Rect(bottomLeft.xMax + 3f, bottomLeft.y, 30f, 30f), "...", true, false, true)) {
				List<FloatMenuOption> options = new List<FloatMenuOption>();
				FloatMenuOption copy = new FloatMenuOption("CopyStuffFilterToClipboard".Translate(), delegate() {
					Static.SetClipboard(this.subFilter);
					Messages.Message("MsgStuffFilterCopied".Translate(), MessageTypeDefOf.PositiveEvent);
				}, MenuOptionPriority.Default, null, null);
				options.Add(copy);
				copy = Static.HasClipboard() 
					? new FloatMenuOption("PasteStuffFilterFromClipboard".Translate(), delegate() {
						// Replaces the edited object instead of copying into it. The new filter
						// reaches Static only through SubmitChange at close, or through Register
						// if the box is checked afterwards.
						this.subFilter = Static.GetClipboard();
						Messages.Message("MsgStuffFilterPasted".Translate(), MessageTypeDefOf.TaskCompletion);
					}, MenuOptionPriority.Default, null, null) 
					: new FloatMenuOption("PasteStuffFilterClipboardNull".Translate(), null, MenuOptionPriority.Default, null, null);
				options.Add(copy);
				Find.WindowStack.Add(new FloatMenu(options));
			}
			GUI.EndGroup();
		}

		public override void Close(bool doCloseSound = true) {
			base.Close(doCloseSound);
			// Runs after the base close. SubmitChange ignores unlinked clients, so edits made
			// while the box is unchecked are not stored.
			Static.SubmitChange(this.clientFilter, this.subFilter);
		}
	}
}
