/*
 * Stand-in for the engine's namespace UnityEngine: only the members that the mod calls.
 */
namespace UnityEngine;

public record struct Rect(float x, float y, float width, float height);

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
