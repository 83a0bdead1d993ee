#pragma warning disable 1591

namespace FTBridge;

public partial class FTBridge
{
    public unsafe FTBridge(string dataDir, string key, string productId, int n)
    {
        m_pftManager = FTManager.Create(dataDir, key, productId, n);
    }

    ~FTBridge()
    {
        Dispose(false);
    }

    private unsafe void Destroy()
    {
        // Dispose may be called more than once; the manager is freed only the first time.
        if (m_pftManager != null)
        {
            FTManager.Delete(m_pftManager);
            m_pftManager = null;
        }
    }
}
