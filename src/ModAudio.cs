using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimCuisine;

/// Routes the bundle's AudioSources into Valheim's SFX mixer group.
internal static class ModAudio
{
    private static AssetBundle _bundle;
    private static AudioMixer _appliedMixer;

    internal static void
    Initialize(AssetBundle bundle)
    {
        // No mixer to find in a dedicated server.
        if (Application.isBatchMode || bundle == null) return;
        // A different bundle clears the remembered mixer, so Apply assigns groups again.
        if (_bundle != bundle)
        {
            _bundle = bundle;
            _appliedMixer = null;
        }
        Apply();
    }

    private static void
    Apply()
    {
        if (Application.isBatchMode) return;
        AudioMan audioMan = AudioMan.instance;
        if (_bundle == null || audioMan == null) return;

        AudioMixer mixer = audioMan.m_masterMixer;
        // Already done for this mixer; a new AudioMan with a new mixer runs it again.
        if (mixer == null || mixer == _appliedMixer) return;

        AudioMixerGroup sfx = null;
        // Matching is by path, so the loop below keeps only the group named exactly "SFX".
        AudioMixerGroup[] groups = mixer.FindMatchingGroups("SFX");
        for (int i = 0; i < groups.Length; i++)
            if (groups[i] != null && groups[i].name == "SFX") { sfx = groups[i]; break; }
        if (sfx == null) return;

        // This edits the bundle's prefabs, so objects spawned from them later inherit the group.
        GameObject[] prefabs = _bundle.LoadAllAssets<GameObject>();
        for (int i = 0; i < prefabs.Length; i++)
        {
            if (prefabs[i] == null) continue;
            AudioSource[] sources = prefabs[i].GetComponentsInChildren<AudioSource>(true);
            for (int j = 0; j < sources.Length; j++)
                sources[j].outputAudioMixerGroup = sfx;
        }
        // Only remembered once the SFX group was found, so a later Apply looks again otherwise.
        _appliedMixer = mixer;
    }

    [HarmonyPatch(typeof(AudioMan), "Awake")]
    private static class AudioManAwakePatch
    {
        // After the game's own Awake has built m_masterMixer.
        private static void
        Postfix() => Apply();
    }
}
