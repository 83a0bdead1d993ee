/*
 * Exposes a native manager object through a managed, disposable class, forwarding each call
 * through the stored pointer. Managed strings are copied into temporary unmanaged ANSI buffers for
 * the native side, and native ANSI results are copied back into managed strings.
 */
#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;

namespace FTBridge;

public partial class FTBridge : IDisposable
{
    private unsafe FTManager* m_pftManager;

    public unsafe string GetXMLCertificate()
    {
        sbyte* pszReturnedMessage = m_pftManager->GetXMLCertificate();
        // A null returned pointer yields a null string.
        return Marshal.PtrToStringAnsi((IntPtr)pszReturnedMessage);
    }

    public unsafe string GetTestCertificate(string message)
    {
        string result = null;
        // The ANSI copy lives in unmanaged memory, so the finally block frees it even if the
        // native call throws.
        IntPtr pMessage = Marshal.StringToHGlobalAnsi(message);
        try
        {
            sbyte* pszMessage = (sbyte*)pMessage.ToPointer();
            sbyte* pszReturnedMessage = m_pftManager->GetTestCertificate(pszMessage);
            result = Marshal.PtrToStringAnsi((IntPtr)pszReturnedMessage);
        }
        finally
        {
            Marshal.FreeHGlobal(pMessage);
        }
        return result;
    }

    public unsafe void ActivationRequest()
    {
        m_pftManager->ActivationRequest();
    }

    public unsafe void RegistrationRequest(string data)
    {
        IntPtr pdata = Marshal.StringToHGlobalAnsi(data);
        try
        {
            sbyte* pszdata = (sbyte*)pdata.ToPointer();
            m_pftManager->RegistrationRequest(pszdata);
        }
        finally
        {
            Marshal.FreeHGlobal(pdata);
        }
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // A call with disposing false releases nothing.
        if (disposing)
        {
            Destroy();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
