/*
 * Lists local video capture devices through the DirectShow system device enumerator over COM. Each
 * device becomes a CameraDeviceDescriptor with backend "dshow" and an index equal to its position
 * in the enumeration. Names come from each device's property bag, read by ReadFriendlyName. Two
 * compatibility entries, for automatic detection and the msmf backend, are appended to the result;
 * when enumeration fails or finds nothing, the list holds only those two. COM objects obtained
 * here are released in finally blocks.
 */
namespace Mitania;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

internal static class CameraDeviceCatalog
{
    /// <summary>
    /// Class identifiers for the enumerator and for the device category it is asked to list.
    /// </summary>
    private static readonly Guid ClsidSystemDeviceEnumerator =
        new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid ClsidVideoInputDeviceCategory =
        new("860BB310-5D01-11D0-BD3B-00A0C911CE86");

    public static IReadOnlyList<CameraDeviceDescriptor> EnumerateLocalDevices()
    {
        var devices = new List<CameraDeviceDescriptor>();
        object? enumeratorObject = null;
        IEnumMoniker? monikerEnumerator = null;
        try
        {
            // throwOnError: false yields null instead of an exception when the class is not
            // registered, which leads to the fallback list.
            var enumeratorType = Type.GetTypeFromCLSID(ClsidSystemDeviceEnumerator, throwOnError: false);
            if (enumeratorType is null)
            {
                return CreateFallbackList();
            }
            enumeratorObject = Activator.CreateInstance(enumeratorType);
            // The type test goes through COM QueryInterface; an object without the interface also
            // falls back.
            if (enumeratorObject is not ICreateDevEnum deviceEnumerator)
            {
                return CreateFallbackList();
            }

            var category = ClsidVideoInputDeviceCategory;
            var createResult = deviceEnumerator.CreateClassEnumerator(
                ref category,
                out monikerEnumerator,
                0);
            // Any result other than zero, or a missing enumerator, is treated as having no
            // devices.
            if (createResult != 0 || monikerEnumerator is null)
            {
                return CreateFallbackList();
            }

            var monikers = new IMoniker[1];
            var index = 0;
            // Fetches one moniker per call. A return of zero means one was delivered; any other
            // value ends the loop. The fetched-count pointer is passed as null.
            while (monikerEnumerator.Next(1, monikers, nint.Zero) == 0)
            {
                var moniker = monikers[0];
                try
                {
                    var friendlyName = ReadFriendlyName(moniker);
                    // A device without a readable name gets a 1-based label: the third device
                    // becomes "Fotocamera 3" while its Index stays 2.
                    devices.Add(new CameraDeviceDescriptor
                    {
                        Index = index,
                        Name = string.IsNullOrWhiteSpace(friendlyName)
                            ? $"Fotocamera {index + 1}"
                            : friendlyName.Trim(),
                        Backend = "dshow"
                    });
                }
                finally
                {
                    // Each moniker is released even if reading its name throws.
                    if (Marshal.IsComObject(moniker))
                    {
                        Marshal.ReleaseComObject(moniker);
                    }
                }
                // The index advances for every moniker, so Index stays aligned with the DirectShow
                // order.
                index++;
            }
        }
        catch
        {
            // DirectShow may be unavailable on restricted/virtual machines. Keep a usable fallback.
        }
        finally
        {
            // Released after the loop: the moniker enumerator first, then the object that created
            // it.
            if (monikerEnumerator is not null && Marshal.IsComObject(monikerEnumerator))
            {
                Marshal.ReleaseComObject(monikerEnumerator);
            }
            if (enumeratorObject is not null && Marshal.IsComObject(enumeratorObject))
            {
                Marshal.ReleaseComObject(enumeratorObject);
            }
        }

        // An exception in the middle of the loop keeps the devices already added; only an empty
        // result falls back.
        if (devices.Count == 0)
        {
            return CreateFallbackList();
        }

        AppendCompatibilityEntries(devices);
        return devices;
    }

    /// <summary>
    /// Returns an empty string on any failure instead of throwing, and the caller then substitutes
    /// a generic name.
    /// </summary>
    private static string ReadFriendlyName(IMoniker moniker)
    {
        object? bag = null;
        try
        {
            var propertyBagId = typeof(IPropertyBag).GUID;
            moniker.BindToStorage(null, null, ref propertyBagId, out bag);
            if (bag is not IPropertyBag propertyBag)
            {
                return string.Empty;
            }

            object value = string.Empty;
            // The value is read as a VARIANT. A nonzero HRESULT or a null value triggers a second
            // attempt with the Description property.
            var result = propertyBag.Read("FriendlyName", ref value, nint.Zero);
            if (result != 0 || value is null)
            {
                value = string.Empty;
                result = propertyBag.Read("Description", ref value, nint.Zero);
            }
            // Only the outcome of the last Read counts: if Description also fails, the result is
            // empty.
            return result == 0 ? value?.ToString() ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            // The bag is released whether binding, reading and conversion succeeded or not.
            if (bag is not null && Marshal.IsComObject(bag))
            {
                Marshal.ReleaseComObject(bag);
            }
        }
    }

    /// <summary>
    /// Used whenever DirectShow yields no devices; it holds only the two compatibility entries.
    /// </summary>
    private static IReadOnlyList<CameraDeviceDescriptor> CreateFallbackList()
    {
        var devices = new List<CameraDeviceDescriptor>();
        AppendCompatibilityEntries(devices);
        return devices;
    }

    private static void AppendCompatibilityEntries(List<CameraDeviceDescriptor> devices)
    {
        AppendCompatibilityEntry(devices, "auto", "Rilevamento automatico");
        AppendCompatibilityEntry(devices, "msmf", "Windows / telefono");
    }

    private static void AppendCompatibilityEntry(List<CameraDeviceDescriptor> devices, string backend, string label)
    {
        // Skips an entry whose name and backend both match, ignoring case, so repeated calls on
        // the same list add nothing. A device with the same name but a different backend does not
        // block the entry.
        if (devices.Any(device => string.Equals(device.Name, label, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(device.Backend, backend, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // Compatibility entries always use index 0.
        devices.Add(new CameraDeviceDescriptor
        {
            Index = 0,
            Name = label,
            Backend = backend
        });
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, and callers compare it
        /// with zero.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(ref Guid pType, out IEnumMoniker ppEnumMoniker, int dwFlags);
    }

    /// <summary>
    /// Method order must match the COM vtable, since calls are dispatched by slot.
    /// </summary>
    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read(
            [MarshalAs(UnmanagedType.LPWStr)] string propertyName,
            [In, Out, MarshalAs(UnmanagedType.Struct)] ref object value,
            nint errorLog);

        [PreserveSig]
        int Write(
            [MarshalAs(UnmanagedType.LPWStr)] string propertyName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }
}
