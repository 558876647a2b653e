// Stand-in for the game's services: ServiceLocator, the SoundPlayer with its sound bank (no sound
// is output), the game-state manager (placement and battle), the game-mode service, the scene
// manager that loads a map's scene, and the audio path and pool types of TFBGames.
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using UnityEngine.Audio;

public static class ServiceLocator
{
    static readonly Dictionary<Type, object> s_Services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class => s_Services.TryGetValue(typeof(T), out object s) ? (T)s : null;
    public static void RegisterService<T>(T service) where T : class { s_Services[typeof(T)] = service; }
}

// plays the bank's effects by path; there is no audio output, so a play only looks its effect up
public class SoundPlayer
{
    public SoundBank soundBank = new SoundBank();

    public bool PlaySoundEffectNonAlloc(TFBGames.AudioPathData path, float volume, Vector3 position, SoundEffectVariations.MaterialType material, Transform follow, float pitch)
        => soundBank.Find(path.Category, path.Effect) != null;
}

[Serializable]
public class SoundBank
{
    public SoundBankCategory[] Categories = new SoundBankCategory[0];
    internal SoundEffectInstance Find(string category, string effect)
    {
        foreach (SoundBankCategory c in Categories)
            if (c != null && c.categoryName == category)
                foreach (SoundEffectInstance s in c.soundEffects ?? new SoundEffectInstance[0])
                    if (s != null && s.soundRef == effect) return s;
        return null;
    }
}

[Serializable]
public class SoundBankCategory
{
    public string categoryName;
    public SoundEffectInstance[] soundEffects = new SoundEffectInstance[0];
    public AudioMixerGroup categoryMixerGroup;
    public float volumeMultiplier = 1f, pitchMultiplier = 1f, minDistanceMultiplier = 1f, maxDistanceMultiplier = 1f;
}

[Serializable]
public class SoundEffectInstance
{
    public enum MaxInstanceBehaviour { StopOldest }
    public string soundRef;
    public SoundEffectVariations[] clipTypes = new SoundEffectVariations[0];
    public Vector2 volume = Vector2.one, pitch = Vector2.one;
    public int maxInstances = 10, priority = 128;
    public MaxInstanceBehaviour maxInstanceBehaviour;
    public float cooldown, spatialBlend = 1f, minDistance = 1f, maxDistance = 100f, reverbZoneMix = 1f, lengthInMeasures, transitionMeasures;
    public AudioMixerGroup overrideMixerGroup;
}

[Serializable]
public class SoundEffectVariations
{
    public enum MaterialType { None }
    public MaterialType materialType;
    public AudioClip[] clips = new AudioClip[0];
}

namespace TFBGames
{
    [Serializable]
    public struct AudioPathData
    {
        public string Category, Effect;
        public AudioPathData(string category, string effect, float volume, float pitch) { Category = category; Effect = effect; }
    }

    public struct UnitPoolInfo { }

    public class LodGroupMaterialIndexer : MonoBehaviour { }
}

namespace Landfall.TABS.GameState
{
    public enum GameStateEnum { MainMenu, PlacementState, BattleState }

    public class GameStateManager
    {
        public GameStateEnum GameState { get; private set; } = GameStateEnum.MainMenu;
        public void EnterPlacementState() { GameState = GameStateEnum.PlacementState; }
        public void EnterBattleState() { GameState = GameStateEnum.BattleState; }
    }
}

namespace Landfall.TABS.GameMode
{
    public abstract class GameMode { }
    public class SandboxGameMode : GameMode { }

    public class GameModeService
    {
        // nothing asks for the mode back
        public void SetGameMode<T>() where T : GameMode, new() { }
    }
}

namespace Landfall.TABS
{
    // loads a map's scene; the scene is in place at the end of the frame the load was asked in
    public static class TABSSceneManager
    {
        public static bool IsLoading { get; private set; }

        public static void LoadMap(MapAsset map, bool additive)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            IsLoading = true;
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(map.SceneReference.SceneName);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
            IsLoading = false;
            ServiceLocator.GetService<GameState.GameStateManager>()?.EnterPlacementState();
        }
    }
}
