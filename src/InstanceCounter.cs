/// <summary>
/// Hands out increasing unsigned ids from one lazily created instance. Each Up call returns the
/// current value, starting at 1, and then increments it.
/// </summary>
internal class InstanceCounter
{
    private static InstanceCounter m_inst;
    private uint m_count;

    private InstanceCounter()
    {
        m_count = 1u;
    }

    public static InstanceCounter Instance()
    {
        if (m_inst == null)
        {
            m_inst = new InstanceCounter();
        }
        return m_inst;
    }

    public uint Up()
    {
        return m_count++;
    }
}
