using System.Runtime.InteropServices;

namespace TalnoTra;

/// <summary>
/// Lists the GPUs DXGI can see, so the config's torrinix_native_adapter value can
/// be checked against them. Uses raw vtable calls on the DXGI COM interfaces.
/// </summary>
public static class Gpu
{
    public const string TomlKey = "torrinix_native_adapter";

    /// <summary>
    /// The remote and software flag bits of DXGI_ADAPTER_FLAG.
    /// </summary>
    private const uint FlagRemote = 0x1, FlagSoftware = 0x2;

    // IDXGIFactory1 / IDXGIAdapter1 vtable slots (IUnknown: 0-2).
    private const int SlotRelease = 2, SlotEnumAdapters1 = 12, SlotGetDesc1 = 10;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(nint self, out DXGI_ADAPTER_DESC1 desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseFn(nint self);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        /// <summary>
        /// Must match the native struct field for field. Description is 128 WCHARs, and nuint keeps
        /// the SIZE_T fields correctly sized on 32- and 64-bit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow; public int LuidHigh;
        public uint Flags;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);

    /// <summary>
    /// The object's first word points to its vtable; this reads the slot-th entry.
    /// </summary>
    private static T Method<T>(nint obj, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size));

    /// <summary>
    /// Names of the hardware adapters — software ones like the Basic Render
    /// Driver aren't GPUs and are skipped.
    /// </summary>
    public static List<string> AdapterNames()
    {
        var names = new List<string>();
        try
        {
            var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); // IDXGIFactory1
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == 0) return names;
            try
            {
                var enumAdapters = Method<EnumAdapters1Fn>(factory, SlotEnumAdapters1);
                // Past the last adapter EnumAdapters1 returns a failure code, which ends the loop.
                for (uint i = 0; enumAdapters(factory, i, out var adapter) >= 0 && adapter != 0; i++)
                {
                    try
                    {
                        // Two identical cards are listed once.
                        if (Method<GetDesc1Fn>(adapter, SlotGetDesc1)(adapter, out var d) >= 0
                            && (d.Flags & (FlagRemote | FlagSoftware)) == 0
                            && !string.IsNullOrWhiteSpace(d.Description)
                            && !names.Contains(d.Description))
                            names.Add(d.Description);
                    }
                    finally { Method<ReleaseFn>(adapter, SlotRelease)(adapter); }
                }
            }
            finally { Method<ReleaseFn>(factory, SlotRelease)(factory); }
        }
        catch { /* best effort: no list just means no hint */ }
        return names;
    }
}
