/*
 * Copies PNG bytes onto the general macOS pasteboard through Objective-C messages. It clears the
 * pasteboard, wraps the bytes in an NSData and stores that under the PNG type.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorverex.App.Platform.Mac;

/// <summary>Puts a PNG on the NSPasteboard so it can be pasted anywhere.</summary>
internal static class MacClipboard
{
    public static void SetImage(byte[] png)
    {
        var pasteboard = CG.MsgSend(CG.objc_getClass("NSPasteboard"), CG.sel_registerName("generalPasteboard"));
        CG.MsgSend(pasteboard, CG.sel_registerName("clearContents"));

        // Pinning keeps the array from moving while NSData copies its bytes. The handle is freed
        // in finally, even if a message send throws.
        var handle = GCHandle.Alloc(png, GCHandleType.Pinned);
        try
        {
            var data = CG.MsgSend(CG.objc_getClass("NSData"), CG.sel_registerName("dataWithBytes:length:"),
                handle.AddrOfPinnedObject(), (nuint)png.Length);
            var type = CG.MsgSend(CG.objc_getClass("NSString"), CG.sel_registerName("stringWithUTF8String:"),
                "public.png");
            CG.MsgSendBool(pasteboard, CG.sel_registerName("setData:forType:"), data, type);
        }
        finally
        {
            handle.Free();
        }
    }
}
