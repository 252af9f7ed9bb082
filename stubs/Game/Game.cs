// Stand-in for the game, which can't be had here: the building pieces, their health and the
// player who repairs them. Nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class Piece : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
}

public class EffectList
{
    public int TimesPlayed { get; private set; }

    public void Create(Vector3 position, Quaternion rotation, Transform parent, float scale, int variant, ZDOID owner)
    {
        TimesPlayed++;
    }
}

public struct ZDOID
{
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_currentHealth = 100f;

    public float GetHealthPercentage()
    {
        return m_currentHealth / m_health;
    }

    // Harmony can't patch a call that the JIT has inlined into its caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (m_currentHealth >= m_health)
        {
            return false;
        }

        m_currentHealth = m_health;
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Piece m_hoveringPiece;
    public float m_stamina;

    public Piece GetHoveringPiece()
    {
        return m_hoveringPiece;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public void UseStamina(float stamina)
    {
        m_stamina -= stamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair()
    {
        m_hoveringPiece?.GetComponent<WearNTear>()?.Repair();
    }
}
