// Stand-in for Valheim's EnvMan: the weather (environments with their wind) and the time of day.
using System.Collections.Generic;
using UnityEngine;

public partial class EnvSetup
{
    public string m_name = "";
    public float m_windMin;
    public float m_windMax = 1f;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windMin = 0.1f, m_windMax = 0.5f },
        new EnvSetup { m_name = "Rain", m_windMin = 0.3f, m_windMax = 0.7f },
        new EnvSetup { m_name = "ThunderStorm", m_windMin = 0.8f, m_windMax = 1f },
    };
    private string m_forceEnv = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_environments.Find(e => e.m_name == m_forceEnv) ?? m_environments[0];
    }

    // The wind swells and falls within the environment's range over about a minute.
    public float GetWindIntensity()
    {
        EnvSetup env = GetCurrentEnvironment();
        return Mathf.Lerp(env.m_windMin, env.m_windMax, 0.5f + 0.5f * Mathf.Sin(Time.time * 0.1f));
    }

    // 0 at midnight, 0.5 at noon; a new world starts in the morning.
    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)((t / m_dayLengthSec + 0.3) % 1.0);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }
}
