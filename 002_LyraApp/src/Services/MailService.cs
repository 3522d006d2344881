/*
 * Opens a mail to a given address with a file attached. On Windows it calls MAPISendMailW with the
 * compose dialog; a success or cancel code counts as opened, while any other code or a missing
 * library falls through. The fallback starts a mailto: URI through the shell and reveals the file
 * in Explorer, or elsewhere in the system's file manager, so the user can attach it by hand. The
 * Result tells the caller which of these happened.
 */
namespace Lyra.App.Services;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lyra.Core.Diagnostics;

/// <summary>
/// Mail with an attachment, without any mail library. Windows first tries Simple MAPI, which
/// lets the chosen mail program open with the attachment already attached. Every other platform,
/// and Windows without MAPI, falls back to <c>mailto:</c> plus revealing the attachment file.
/// </summary>
public static class MailService
{
    public enum Result
    {
        /// <summary>
        /// The mail program opened with the file attached, or the user cancelled its dialog.
        /// </summary>
        MailOpened,
        /// <summary>
        /// A mail opened without the file, and the file was shown in its folder.
        /// </summary>
        FallbackOpened,
        /// <summary>
        /// No mail could be opened, but the file was still shown.
        /// </summary>
        Failed,
    }

    public static Result SendWithAttachment(string to, string subject, string body, string attachment)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var code = Mapi.Send(to, subject, body, attachment);
                // In Simple MAPI, 0 is success and 1 is the user cancelling, so both end here
                // without the fallback.
                if (code is 0 or 1)
                    return Result.MailOpened;
                Log.Warn($"MAPISendMail returned {code}. Lyra uses mailto instead.");
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or SEHException)
            {
                // Only the errors of a missing or failing native library are caught here; any
                // other exception from Send propagates to the caller.
                Log.Warn($"Simple MAPI is not available: {ex.Message}");
            }
        }

        try
        {
            // Each part is percent-encoded, so a space becomes %20 and ampersands or line breaks
            // in the body cannot break the URI.
            var uri = $"mailto:{Uri.EscapeDataString(to)}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
            // UseShellExecute lets the system's mailto handler open the URI.
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            ShowInExplorer(attachment);
            return Result.FallbackOpened;
        }
        catch (Exception ex)
        {
            Log.Warn($"Cannot open a mail: {ex.Message}");
            // The file is shown even when no mail opens, so the user can still send it some other
            // way.
            ShowInExplorer(attachment);
            return Result.Failed;
        }
    }

    public static void ShowInExplorer(string path)
    {
        try
        {
            // /select opens the folder with the file highlighted, and the path is quoted so spaces
            // in it survive. Elsewhere the system's file manager opens the file's folder. A failure
            // to start is only logged.
            Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = false,
            } : new ProcessStartInfo { FileName = System.IO.Path.GetDirectoryName(path)!, UseShellExecute = true });
        }
        catch (Exception ex) { Log.Warn($"Cannot open the Explorer: {ex.Message}"); }
    }

    /// <summary>
    /// P/Invoke declarations for the Unicode Simple MAPI call. The three structs mirror the native
    /// layouts field by field in sequential order, so their field order must not change.
    /// </summary>
    private static class Mapi
    {
        [DllImport("MAPI32.DLL", CharSet = CharSet.Unicode)]
        private static extern int MAPISendMailW(
            nint session,
            nint uiParam,
            ref MapiMessageW message,
            int flags,
            int reserved);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MapiMessageW
        {
            public int Reserved;
            public string? Subject;
            public string? NoteText;
            public string? MessageType;
            public string? DateReceived;
            public string? ConversationId;
            public int Flags;
            public nint Originator;
            public int RecipCount;
            public nint Recips;
            public int FileCount;
            public nint Files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MapiRecipDescW
        {
            public int Reserved;
            public int RecipClass;
            public string? Name;
            public string? Address;
            public int EIDSize;
            public nint EntryID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MapiFileDescW
        {
            public int Reserved;
            public int Flags;
            public int Position;
            public string? PathName;
            public string? FileName;
            public nint FileType;
        }

        public static int Send(string to, string subject, string body, string attachment)
        {
            const int MapiLogonUi = 0x00000001;
            const int MapiDialog = 0x00000008;
            const int MapiTo = 0x00000001;

            var recip = new MapiRecipDescW
            {
                RecipClass = MapiTo,
                Name = to,
                Address = "SMTP:" + to,
            };
            // Position -1 keeps MAPI from placing the attachment inside the body text. FileName is
            // the shown name, taken from the path.
            var file = new MapiFileDescW { Position = -1, PathName = attachment, FileName = System.IO.Path.GetFileName(attachment) };

            nint recipPtr = 0, filePtr = 0;
            try
            {
                var message = new MapiMessageW { Subject = subject, NoteText = body };
                // With an empty address, no recipient is passed and the user enters one in the
                // dialog.
                if (to.Length > 0)
                {
                    recipPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDescW>());
                    // StructureToPtr copies the struct and its strings into native memory. The
                    // finally block frees both, using DestroyStructure and FreeHGlobal.
                    Marshal.StructureToPtr(recip, recipPtr, false);
                    message.RecipCount = 1;
                    message.Recips = recipPtr;
                }
                filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
                Marshal.StructureToPtr(file, filePtr, false);
                message.FileCount = 1;
                message.Files = filePtr;

                // Session 0 with MapiLogonUi lets MAPI log on by itself, and MapiDialog shows the
                // compose window instead of sending directly.
                return MAPISendMailW(0, 0, ref message, MapiLogonUi | MapiDialog, 0);
            }
            finally
            {
                // A pointer still at 0 was never allocated, such as the recipient when the address
                // is empty, and is skipped.
                if (recipPtr != 0) { Marshal.DestroyStructure<MapiRecipDescW>(recipPtr); Marshal.FreeHGlobal(recipPtr); }
                if (filePtr != 0) { Marshal.DestroyStructure<MapiFileDescW>(filePtr); Marshal.FreeHGlobal(filePtr); }
            }
        }
    }
}
