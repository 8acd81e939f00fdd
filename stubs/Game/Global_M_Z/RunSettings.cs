// Stands in for the game's class RunSettings: the custom-run options of the current run (biome switches, hazards, mini runs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class RunSettings : MonoBehaviour
{
    public enum SETTINGTYPE
    {
        Biome,
        TumbleWeeds,
        Condor,
        BiomeTropics_DisableRain,
        BiomeRoots_DisableWind,
        BiomeAlpine_DisableSnow,
        BiomeHot_DisableHotSpores,
        MiniRun
    }

    public static bool IsCustomRun;
    public static bool isMiniRun;
    public static Dictionary<SETTINGTYPE, int> values = new Dictionary<SETTINGTYPE, int>();
    public static Dictionary<SETTINGTYPE, int> localValues = new Dictionary<SETTINGTYPE, int>();

    // Local asks for this client's own choice rather than the room's. A switch never set is on (1); the mini-run biome defaults to the first.
    public static int GetValue(SETTINGTYPE setting, bool local)
    {
        Dictionary<SETTINGTYPE, int> source = local ? localValues : values;
        if (source.TryGetValue(setting, out int value))
            return value;
        return setting == SETTINGTYPE.Biome || setting == SETTINGTYPE.MiniRun ? 0 : 1;
    }

    public static void SetValue(SETTINGTYPE setting, int value)
    {
        values[setting] = value;
        localValues[setting] = value;
    }

    public static byte[] Serialize()
    {
        List<byte> bytes = new List<byte> { IsCustomRun ? (byte)1 : (byte)0, isMiniRun ? (byte)1 : (byte)0 };
        foreach (KeyValuePair<SETTINGTYPE, int> pair in values)
        {
            bytes.Add((byte)pair.Key);
            bytes.AddRange(BitConverter.GetBytes(pair.Value));
        }
        return bytes.ToArray();
    }

    public static void Deserialize(byte[] data)
    {
        values.Clear();
        if (data == null || data.Length < 2)
            return;
        IsCustomRun = data[0] != 0;
        isMiniRun = data[1] != 0;
        for (int i = 2; i + 4 < data.Length; i += 5)
            values[(SETTINGTYPE)data[i]] = BitConverter.ToInt32(data, i + 1);
    }
}
