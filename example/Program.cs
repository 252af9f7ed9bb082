/*
 * Adds the plug-in to a loader object, then builds four wood walls in a row at x = 0 to 3, a
 * stonecutter wall at (1, 1) and a wood wall at x = 10, each at 40 health. The local player,
 * hovering the first wall with 50 stamina, calls the game's Repair. Frames of 0.02 seconds then
 * run until no coroutine is left. Each piece's health and place-effect count is printed, then the
 * stamina left, and the loader is destroyed last so the plug-in gets OnDestroy.
 */
using System;
using System.Collections.Generic;
using ContagiousRepair;
using UnityEngine;

// Plays the loader's and the game's part: loads the plug-in, builds a small base, has the local
// player repair one wall, and runs frames until the cascade is over.
internal static class Program
{
    /// <summary>
    /// Filled by AddPiece in build order, so the report follows that order and Pieces[0] is the
    /// first wood wall.
    /// </summary>
    private static readonly List<Piece> Pieces = new List<Piece>();

    private static void Main()
    {
        GameObject loader = new GameObject("BepInEx_Manager");
        // Adding the component is the whole load step: the tests find the settings file written
        // and both Repair methods patched right after it.
        loader.AddComponent<ContagiousRepairPlugin>();

        CraftingStation workbench = new GameObject("Workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        CraftingStation stonecutter = new GameObject("Stonecutter").AddComponent<CraftingStation>();
        stonecutter.m_name = "$piece_stonecutter";

        // Unit boxes one unit apart share faces, so each of these walls touches the next one along
        // the row.
        for (int i = 0; i < 4; i++)
        {
            AddPiece($"Wood wall {i + 1}", workbench, new Vector3(i, 0f, 0f));
        }

        // Its station has a different name, which the tests show keeps a piece out of the cascade.
        AddPiece("Stone wall", stonecutter, new Vector3(1f, 1f, 0f));
        // Nine units past the last wood wall, so it touches none of them.
        AddPiece("Wood wall apart", workbench, new Vector3(10f, 0f, 0f));

        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_stamina = 50f;
        // Player.Repair repairs the hovered piece's WearNTear, and that call is what the plug-in
        // patches.
        player.m_hoveringPiece = Pieces[0];
        Player.m_localPlayer = player;

        player.Repair();

        // The loop ends only once the coroutine list is empty.
        while (MonoBehaviour.AnyCoroutineRunning)
        {
            MonoBehaviour.RunFrame(0.02f);
        }

        foreach (Piece piece in Pieces)
        {
            Console.WriteLine(
                $"{piece.name}: {piece.GetComponent<WearNTear>().GetHealthPercentage() * 100f:0}% health, "
                    + $"place effect played {piece.m_placeEffect.TimesPlayed} times"
            );
        }

        Console.WriteLine($"Stamina left: {player.GetStamina()} of 50");
        UnityEngine.Object.Destroy(loader);
    }

    private static void AddPiece(string name, CraftingStation station, Vector3 position)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        gameObject.AddComponent<BoxCollider>();
        // 40 of the stub's default maximum of 100, so an unrepaired wall prints 40%.
        gameObject.AddComponent<WearNTear>().m_currentHealth = 40f;
        Piece piece = gameObject.AddComponent<Piece>();
        piece.m_craftingStation = station;
        Pieces.Add(piece);
    }
}
