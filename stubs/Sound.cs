// Stand-in for Audiokinetic Wwise's Unity integration (AkSoundEngine) and RoR2.Audio: posting an event records it
// under a new playing id and tells listeners; banks load from bytes; no audio is produced.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_InvalidParameter = 31,
    AK_BankAlreadyLoaded = 53,
}

public static class AkSoundEngine
{
    static uint nextPlayingId = 1;
    static readonly Dictionary<uint, string> playing = new Dictionary<uint, string>();
    static readonly HashSet<uint> banks = new HashSet<uint>();

    // Stand-in only: raised for every posted event, so the host can print sounds.
    public static event Action<string, GameObject> onPost;

    public static bool IsInitialized() => true;

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        uint id = nextPlayingId++;
        playing[id] = eventName;
        onPost?.Invoke(eventName, gameObject);
        return id;
    }

    public static AKRESULT SetRTPCValue(string rtpcName, float value, GameObject gameObject)
        => string.IsNullOrEmpty(rtpcName) ? AKRESULT.AK_InvalidParameter : AKRESULT.AK_Success;

    public static void StopPlayingID(uint playingId) { playing.Remove(playingId); }

    public static AKRESULT SeekOnEvent(string eventName, GameObject gameObject, int positionMs, bool seekToNearestMarker, uint playingId)
        => positionMs >= 0 && playing.TryGetValue(playingId, out string name) && name == eventName ? AKRESULT.AK_Success : AKRESULT.AK_Fail;

    public static AKRESULT LoadBankMemoryCopy(IntPtr inMemoryBankPtr, uint inMemoryBankSize, out uint outBankID)
    {
        outBankID = 0;
        if (inMemoryBankPtr == IntPtr.Zero || inMemoryBankSize == 0) return AKRESULT.AK_InvalidParameter;
        byte[] bytes = new byte[inMemoryBankSize];
        Marshal.Copy(inMemoryBankPtr, bytes, 0, bytes.Length);
        uint hash = 2166136261;
        foreach (byte b in bytes) hash = (hash ^ b) * 16777619;
        outBankID = hash;
        return banks.Add(hash) ? AKRESULT.AK_Success : AKRESULT.AK_BankAlreadyLoaded;
    }
}

namespace RoR2.Audio
{
    public static class PointSoundManager { }
}
