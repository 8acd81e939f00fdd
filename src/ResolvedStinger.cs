/*
 * Pairs a sealed stinger contract with the live AudioSource resolved for it.
 */
using UnityEngine;

namespace JALLETIX.Library;

internal readonly struct ResolvedStinger(StingerContract contract, AudioSource audioSource)
{
    internal StingerContract Contract { get; } = contract;
    internal AudioSource AudioSource { get; } = audioSource;
}
