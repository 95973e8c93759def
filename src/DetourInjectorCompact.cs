namespace StuffFilter {
	using System;
	using System.Linq;
	using System.Reflection;
	using Verse;
	using UnityEngine;
	using RimWorld;

	/// <summary>
	/// Detours are installed from a queued long event rather than directly in the static
	/// constructor, so the game finishes its startup work before the target methods are
	/// overwritten.
	/// </summary>
	[StaticConstructorOnStartup]
	static class DetourInjectorCompact {
		static string AssemblyName {
			// The assembly's full name looks like "Name, Version=..., Culture=..."; taking the
			// text before the first comma gives just "Name" for log prefixes.
			get { return Assembly.GetAssembly(typeof(DetourInjectorCompact)).FullName.Split(',').First(); }
		}
		// Make the static constructor inject all 
		static DetourInjectorCompact() {
			LongEventHandler.QueueLongEvent(Inject, "Initializing", false, null);
			Log.Message("[" + AssemblyName + "] Inject event queued.");
		}

		public static void Inject() {
			if (DoInject()) {
				Log.Message("[" + AssemblyName + "] Detour complete.");
			} else {
				Log.Error("[" + AssemblyName + "] Failed to get injected properly.");
			}
		}

		/// <summary>
		/// Each pair must have matching signatures: the replacement is static, so an instance
		/// target's hidden "this" arrives as the first parameter of an extension method.
		/// </summary>
		static bool DoInject() {
			BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			BindingFlags anyFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

			// ThingFilterUI::DoThingFilterConfigWindow
			MethodInfo src = typeof(ThingFilterUI).GetMethod("DoThingFilterConfigWindow", anyFlags);
			MethodInfo dest = typeof(FilterTabMethods).GetMethod("DoThingFilterConfigWindow", anyFlags);
			DoDetour(src, dest);

			// ThingFilter::ExposeData
			src = typeof(ThingFilter).GetMethod("ExposeData", instanceFlags);
			// ExposeData is looked up with instance flags only; the replacement lives in a static
			// class and is found with the wider flag set.
			dest = typeof(FilterTabMethods).GetMethod("ExposeData", anyFlags);
			DoDetour(src, dest);

			// ThingFilter::Allows
			src = typeof(ThingFilter).GetMethod("Allows", new[] { typeof(Thing) });
			dest = typeof(FilterTabMethods).GetMethod("Allows", anyFlags);
			DoDetour(src, dest);
			return true;
		}

		/// <summary>
		/// Overwrites the start of the source method's native code with a jump to the destination.
		/// The original body can no longer be called afterwards, so any replacement must redo its
		/// work itself.
		/// </summary>
		public static unsafe bool DoDetour(MethodInfo source, MethodInfo destination) {
			if (IntPtr.Size == 8) {
				// 64-bit systems use 64-bit absolute address and jumps
				// 12 byte destructive

				// Get function pointers
				long sourceBase = source.MethodHandle.GetFunctionPointer().ToInt64();
				long destinationBase = destination.MethodHandle.GetFunctionPointer().ToInt64();

				// Native source address
				byte* pointer = (byte*)sourceBase;
				// Pointer to insert jump address into native code
				long* sourceJump = (long*)(pointer + 2);
				// Jump absolute (Read as: MOV rax, immediate64; JMP [rax])
				*pointer = 0x48;
				pointer++;
				*pointer = 0xB8;
				// Skips the 8 address bytes already reserved for sourceJump at offset 2, landing
				// on offset 10 for the two-byte jump, for 12 bytes in total.
				pointer += 9;
				*pointer = 0xFF;
				pointer++;
				*pointer = 0xE0;

				// Update target address
				*sourceJump = destinationBase;
			} else {
				// 32-bit systems use 32-bit relative offset and jump
				// 5 byte destructive

				// Get function pointers
				int sourceBase = source.MethodHandle.GetFunctionPointer().ToInt32();
				// Example: source at 0x1000 and destination at 0x3000 give an offset of 0x3000 -
				// 0x1000 - 5 = 0x1FFB, counted from the end of the 5-byte jump.
				int destinationBase = destination.MethodHandle.GetFunctionPointer().ToInt32();

				// Native source address
				byte* pointer = (byte*)sourceBase;
				// Pointer to insert jump address into native code
				int* sourceJump = (int*)(pointer + 1);
				// Jump relative (Read as: JMP [eip+relative32]
				*pointer = 0xE9;
				// Jump is relative to next instruction
				int relativeAddr = destinationBase - sourceBase - 5;
				*sourceJump = relativeAddr;
			}

			// Always reports success; a null MethodInfo from a failed lookup surfaces as an
			// exception, not as false.
			return true;
		}

	}

}
