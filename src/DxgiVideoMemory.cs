/*
 * Finds the DXGI hardware adapter that matches a vendor id, device id and name, and keeps an
 * IDXGIAdapter3 reference on it so the adapter's local memory budget can be polled. Open creates a
 * factory, calls EnumAdapters1 until it reports NotFound, keeps the best match, queries that match
 * for IDXGIAdapter3 and releases every other COM object. The LocalBudget it returns owns the one
 * remaining reference until Dispose. All COM calls go through raw vtable slots called as function
 * pointers, with IUnknown's QueryInterface at slot 0 and Release at slot 2.
 */
using System;
using System.Runtime.InteropServices;

namespace JALLETIX.Library;

/// <summary>
/// The local video memory budget of the graphics adapter the game renders with, read through DXGI.
/// Open returns null where DXGI is unavailable (any system other than Windows, or no matching
/// hardware adapter); LightVolumeRun then uses its own fallback limit.
/// </summary>
internal static unsafe class DxgiVideoMemory
{
    private static readonly Guid FactoryId = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Adapter3Id = new("645967a4-1392-4310-a798-8053ce3e93fd");
    /// <summary>
    /// Adapter flag bit tested to skip software adapters.
    /// </summary>
    private const uint SoftwareAdapter = 2;
    private const int NotFound = unchecked((int)0x887A0002);

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(Guid* Id, void** Factory);

    internal readonly struct Snapshot
    {
        internal Snapshot(ulong Budget, ulong CurrentUsage)
        {
            this.Budget = Budget;
            this.CurrentUsage = CurrentUsage;
        }

        internal ulong Budget { get; }
        internal ulong CurrentUsage { get; }
    }

    internal sealed class LocalBudget : IDisposable
    {
        /// <summary>
        /// The owned IDXGIAdapter3 pointer; TryQuery returns false once Dispose has set it to null.
        /// </summary>
        private void* Adapter;

        internal LocalBudget(void* Adapter, ulong NominalBytes)
        {
            this.Adapter = Adapter;
            this.NominalBytes = NominalBytes;
        }

        /// <summary>The adapter's dedicated video memory.</summary>
        internal ulong NominalBytes { get; }

        /// <summary>
        /// The current budget and usage of the adapter's local memory segment; false once disposed
        /// or when the query fails.
        /// </summary>
        internal bool TryQuery(out Snapshot Value)
        {
            Value = default;
            if (Adapter == null) return false;
            MemoryInfo Info;
            // IDXGIAdapter3::QueryVideoMemoryInfo(node 0, DXGI_MEMORY_SEGMENT_GROUP_LOCAL).
            int Result = ((delegate* unmanaged[Stdcall]<void*, uint, int, MemoryInfo*, int>)Method(Adapter, 14))(
                Adapter, 0, 0, &Info);
            // A failed HRESULT leaves Value at its default.
            if (Result < 0) return false;
            Value = new Snapshot(Info.Budget, Info.CurrentUsage);
            return true;
        }

        public void Dispose()
        {
            // The field is cleared before Release, so a second Dispose releases nothing.
            void* Owned = Adapter;
            Adapter = null;
            if (Owned != null) Release(Owned);
        }
    }

    /// <summary>
    /// Finds the hardware adapter with this vendor and device id (and, when several match, this
    /// name) and opens its budget.
    /// </summary>
    internal static LocalBudget Open(uint VendorId, uint DeviceId, string Name)
    {
        // Off Windows this returns null before dxgi.dll is touched.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        void* Factory = null;
        Guid Id = FactoryId;
        try
        {
            // A missing dxgi.dll or a missing export comes back from the P/Invoke as one of these
            // exceptions, and Open then also returns null.
            if (CreateDXGIFactory1(&Id, &Factory) < 0 || Factory == null) return null;
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        try
        {
            void* Found = null;
            ulong FoundBytes = 0;
            bool FoundByName = false;
            // The loop ends only when NotFound is returned; an index whose call fails or gives no
            // adapter is skipped.
            for (uint Index = 0; ; Index++)
            {
                void* Adapter = null;
                // IDXGIFactory1::EnumAdapters1
                int Result = ((delegate* unmanaged[Stdcall]<void*, uint, void**, int>)Method(Factory, 12))(
                    Factory, Index, &Adapter);
                if (Result == NotFound) break;
                if (Result < 0 || Adapter == null) continue;
                AdapterDescription Description;
                // IDXGIAdapter1::GetDesc1
                bool Matches = ((delegate* unmanaged[Stdcall]<void*, AdapterDescription*, int>)Method(Adapter, 10))(
                        Adapter, &Description) >= 0 &&
                    (Description.Flags & SoftwareAdapter) == 0 &&
                    Description.VendorId == VendorId && Description.DeviceId == DeviceId;
                // Description.Name is a fixed 128-character buffer padded with NULs, so the NULs
                // are trimmed before the ordinal comparison.
                bool ByName = Matches && string.Equals(
                    new string(Description.Name, 0, 128).TrimEnd('\0'), Name, StringComparison.Ordinal);
                // Keeps the first hardware match, and replaces it once with the first match whose
                // name also agrees. Example: with three adapters of equal ids where the second and
                // third carry Name, the first is kept, then released for the second, and the third
                // is released because FoundByName is already true.
                if (Matches && (Found == null || ByName && !FoundByName))
                {
                    if (Found != null) Release(Found);
                    Found = Adapter;
                    FoundBytes = Description.DedicatedVideoMemory;
                    FoundByName = ByName;
                    continue;
                }
                Release(Adapter);
            }
            if (Found == null) return null;
            void* Adapter3 = null;
            Guid Adapter3Interface = Adapter3Id;
            // QueryInterface adds its own reference, so the enumerated adapter is released on
            // success and on failure alike, and LocalBudget holds only the new reference.
            int Queried = ((delegate* unmanaged[Stdcall]<void*, Guid*, void**, int>)Method(Found, 0))(
                Found, &Adapter3Interface, &Adapter3);
            Release(Found);
            return Queried < 0 || Adapter3 == null ? null : new LocalBudget(Adapter3, FoundBytes);
        }
        finally
        {
            // Runs on every path after the factory was created, including when no adapter matched.
            Release(Factory);
        }
    }

    /// <summary>
    /// A COM pointer points to a vtable pointer; this reads the function pointer stored at Slot in
    /// that table.
    /// </summary>
    private static void* Method(void* Instance, int Slot) => (*(void***)Instance)[Slot];

    private static void Release(void* Instance) =>
        ((delegate* unmanaged[Stdcall]<void*, uint>)Method(Instance, 2))(Instance);

    /// <summary>
    /// GetDesc1 writes into this struct by layout, so the fields must match DXGI_ADAPTER_DESC1 in
    /// order and size; the nuint fields follow the pointer width of SIZE_T.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterDescription
    {
        internal fixed char Name[128];
        internal uint VendorId;
        internal uint DeviceId;
        internal uint SubSysId;
        internal uint Revision;
        internal nuint DedicatedVideoMemory;
        internal nuint DedicatedSystemMemory;
        internal nuint SharedSystemMemory;
        internal uint LuidLow;
        internal int LuidHigh;
        internal uint Flags;
    }

    /// <summary>
    /// Matches DXGI_QUERY_VIDEO_MEMORY_INFO; only Budget and CurrentUsage are read from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryInfo
    {
        internal ulong Budget;
        internal ulong CurrentUsage;
        internal ulong AvailableForReservation;
        internal ulong CurrentReservation;
    }
}
