// Stand-in for the game's start-up: its scenes (a main menu, and the Simulation map's flat ground
// whose top is y = 0), its services, its vanilla content, and the sound player, which comes up a
// few frames after boot.
using System.Collections;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameBoot
{
    public static void Boot()
    {
        SceneManager.Register("MainMenu", () => Camera(new Vector3(0f, 3f, -10f)));
        SceneManager.Register("Simulation", Simulation);
        ServiceLocator.RegisterService(new GameStateManager());
        ServiceLocator.RegisterService(new GameModeService());
        Vanilla.Build();
        SceneManager.LoadNow("MainMenu");
        var manager = new GameObject("GameManager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<GameManager>();
    }

    static void Camera(Vector3 at)
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = at;
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        new GameObject("Directional Light").AddComponent<Light>();
    }

    static void Simulation()
    {
        var ground = new GameObject("Ground") { layer = Layers.Ground };
        ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 10f, 2000f);
        ground.transform.position = new Vector3(0f, -5f, 0f);
        Camera(new Vector3(0f, 20f, -40f));
    }
}

internal class GameManager : MonoBehaviour
{
    IEnumerator Start()
    {
        for (int i = 0; i < 3; i++) yield return null;
        ServiceLocator.RegisterService(new SoundPlayer { soundBank = Vanilla.SoundBank() });
    }
}
