/*
 * Keeps a macOS machine awake by declaring local user activity through IOKit, at most once every
 * 30 seconds. The constructor allocates an unmanaged buffer that receives the assertion id and
 * creates a CoreFoundation string used as the assertion name. Both live until Dispose frees them,
 * so KeepAwake must not be called after disposal.
 */
using System.Runtime.InteropServices;

namespace TorvaVia.Core.OperatingSystem;

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacSleepPreventer : ISleepPreventer
{
	/// <summary>
	/// Starting at MinValue makes the first KeepAwake call declare activity at once.
	/// </summary>
	private DateTimeOffset _previousKeepAwakeCall = DateTimeOffset.MinValue;

	private readonly nint _assertionId;
	private readonly nint _assertionName;

	public MacSleepPreventer()
	{
		// A native buffer sized for a uint, passed as the out parameter for the assertion id on
		// each declaration.
		_assertionId = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());

		// Created once and reused for every declaration; Dispose releases it with the id buffer.
		_assertionName = NativeMethods.CFStringCreateWithCString(nint.Zero,
			"TorvaVia recording.",
			NativeMethods.CFStringBuiltInEncodings.kCFStringEncodingUTF8);
	}

	public void KeepAwake()
	{
		DateTimeOffset nowTime = ObraTo.WallClock.Now;

		// Calls closer than 30 seconds apart do nothing; e.g. calls at 0 s, 20 s and 31 s declare
		// activity only at 0 s and 31 s.
		if (nowTime - _previousKeepAwakeCall > TimeSpan.FromSeconds(30))
		{
			// Because the same id buffer is reused, each declaration overwrites the id, so only
			// the latest assertion id is held.
			NativeMethods.IOPMAssertionDeclareUserActivity(_assertionName, NativeMethods.IOPMUserActiveType.kIOPMUserActiveLocal, _assertionId);
			_previousKeepAwakeCall = nowTime;
		}
	}

	public void Dispose()
	{
		Marshal.FreeHGlobal(_assertionId);
		NativeMethods.CFRelease(_assertionName);
	}

	private static class NativeMethods
	{
		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
			EntryPoint = "CFStringCreateWithCString")]
		internal static extern nint CFStringCreateWithCString(nint allocator,
			string str,
			CFStringBuiltInEncodings encoding);

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
			EntryPoint = "CFRelease")]
		internal static extern void CFRelease(nint cf);

		[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit",
			EntryPoint = "IOPMAssertionDeclareUserActivity")]
		public static extern uint IOPMAssertionDeclareUserActivity(nint AssertionName,
			IOPMUserActiveType userType,
			nint AssertionID);

#pragma warning disable S2344, CA1712

		public enum CFStringBuiltInEncodings : uint
		{
			kCFStringEncodingMacRoman = 0,
			kCFStringEncodingWindowsLatin1 = 1280,
			kCFStringEncodingISOLatin1 = 513,
			kCFStringEncodingNextStepLatin = 2817,
			kCFStringEncodingASCII = 1536,
			kCFStringEncodingUnicode = 256,
			kCFStringEncodingUTF8 = 134217984, //(256 + 134217728)
			kCFStringEncodingNonLossyASCII = 3071,
			kCFStringEncodingUTF16 = 256,
			kCFStringEncodingUTF16BE = 268435712, //(256 + 268435456)
			kCFStringEncodingUTF16LE = 335544576, //(256 + 335544320)
			kCFStringEncodingUTF32 = 201326848, //(256 + 201326592)
			kCFStringEncodingUTF32BE = 402653440, //(256 + 402653184)
			kCFStringEncodingUTF32LE = 469762304, //(256 + 469762048)
		}

		public enum IOPMUserActiveType : uint
		{
			kIOPMUserActiveLocal = 0,
			kIOPMUserActiveRemote = 1
		}

#pragma warning restore S2344, CA1712
	}
}
