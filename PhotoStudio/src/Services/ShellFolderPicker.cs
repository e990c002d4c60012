/*
 * Shows the Windows common item dialog in folder-picking mode through hand-declared COM
 * interfaces. It returns the chosen folder's file-system path, or null for one specific dialog
 * result. PickFolder creates the dialog by class id, adds the folder, file-system-only and
 * must-exist flags to the dialog's current options, and shows it modally over the owner window. It
 * then reads the result item's path from a COM-allocated string, which it frees itself.
 */
using System.Runtime.InteropServices;

namespace PhotoStudio.Services;

internal static class ShellFolderPicker
{
    [Flags]
    private enum FileOpenOptions : uint
    {
        PickFolders = 0x20,
        ForceFileSystem = 0x40,
        PathMustExist = 0x800
    }

    private enum ShellItemDisplayName : uint
    {
        FileSystemPath = 0x80058000
    }

    /// <summary>
    /// Members bind to COM vtable slots by position, so every method must stay in this order,
    /// including ones never called. Removing or reordering one shifts later calls such as GetResult
    /// onto the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig makes Show return its HRESULT instead of throwing, which lets PickFolder
        /// check for one code before anything is thrown.
        /// </summary>
        [PreserveSig]
        int Show(IntPtr parent);

        void SetFileTypes(uint fileTypesCount, nint fileTypes);
        void SetFileTypeIndex(uint fileTypeIndex);
        void GetFileTypeIndex(out uint fileTypeIndex);
        void Advise(nint fileDialogEvents, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(FileOpenOptions options);
        void GetOptions(out FileOpenOptions options);
        void SetDefaultFolder(nint shellItem);
        void SetFolder(nint shellItem);
        void GetFolder(out IShellItem shellItem);
        void GetCurrentSelection(out IShellItem shellItem);

        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);

        void GetResult(out IShellItem shellItem);
        void AddPlace(nint shellItem, uint fileDialogAddPlace);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out nint shellItemArray);
        void GetSelectedItems(out nint shellItemArray);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, ref Guid handlerId, ref Guid interfaceId, out nint result);
        void GetParent(out IShellItem shellItem);
        void GetDisplayName(ShellItemDisplayName name, out nint value);
        void GetAttributes(uint attributeMask, out uint attributes);
        void Compare(IShellItem shellItem, uint hint, out int order);
    }

    public static string? PickFolder(nint owner, string title)
    {
        var dialogType = Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"));
        var dialog = (IFileOpenDialog)Activator.CreateInstance(dialogType!)!;
        // Reading the current options first keeps the dialog's defaults and only adds the three
        // flags.
        dialog.GetOptions(out var options);
        dialog.SetOptions(options | FileOpenOptions.PickFolders | FileOpenOptions.ForceFileSystem | FileOpenOptions.PathMustExist);
        dialog.SetTitle(title);
        dialog.SetOkButtonLabel("폴더 선택");

        var result = dialog.Show(owner);
        // This one result code returns null rather than an exception; any other failing result is
        // thrown by ThrowExceptionForHR just below.
        if (result == unchecked((int)0x800704C7))
        {
            return null;
        }

        Marshal.ThrowExceptionForHR(result);
        dialog.GetResult(out var item);
        // The shell allocates this string with the COM task allocator, so the finally block must
        // release it with FreeCoTaskMem even if the conversion throws.
        item.GetDisplayName(ShellItemDisplayName.FileSystemPath, out var buffer);
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            Marshal.FreeCoTaskMem(buffer);
        }
    }
}
