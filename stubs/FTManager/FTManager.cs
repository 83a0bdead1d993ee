// Stand-in for the native licence activation manager that FTBridge drives through a pointer; the
// manager and the activation server behind it can't be had. It refuses every request: each
// activation, registration and test certificate ends in the error reply 221, which
// ActivateKey.CheckCertificate reads as an invalid key. It makes no key and accepts none.
using System;
using System.Runtime.InteropServices;

internal unsafe struct FTManager
{
    private const string Refusal = "<error><code>221</code></error>";

    // The reply to the last request, in unmanaged memory the manager owns; null before any.
    private sbyte* m_pszReply;

    // The real manager keeps the data folder, key and product for its requests; with no server
    // behind it, the stand-in needs none of them.
    public static FTManager* Create(string dataDir, string key, string productId, int n)
    {
        FTManager* manager = (FTManager*)Marshal.AllocHGlobal(sizeof(FTManager));
        manager->m_pszReply = null;
        return manager;
    }

    public static void Delete(FTManager* manager)
    {
        manager->SetReply(null);
        Marshal.FreeHGlobal((IntPtr)manager);
    }

    public sbyte* GetXMLCertificate()
    {
        return m_pszReply;
    }

    public sbyte* GetTestCertificate(sbyte* pszMessage)
    {
        SetReply(Refusal);
        return m_pszReply;
    }

    public void ActivationRequest()
    {
        SetReply(Refusal);
    }

    public void RegistrationRequest(sbyte* pszData)
    {
        SetReply(Refusal);
    }

    private void SetReply(string reply)
    {
        if (m_pszReply != null)
        {
            Marshal.FreeHGlobal((IntPtr)m_pszReply);
        }
        m_pszReply = reply == null ? null : (sbyte*)Marshal.StringToHGlobalAnsi(reply);
    }
}
