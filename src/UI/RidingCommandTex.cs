/*
 * Loads three command icon textures into static fields once at startup; passing true makes
 * ContentFinder report an error if a path is missing.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;
using Riding.Game;
using Riding.Settings;

namespace Riding.UI
{
    [StaticConstructorOnStartup]
    public static class RidingCommandTex
    {
        public static readonly Texture2D Dismount = ContentFinder<Texture2D>.Get("UI/Commands/下马", true);
        public static readonly Texture2D Charge = ContentFinder<Texture2D>.Get("UI/Commands/冲锋", true);
        public static readonly Texture2D Bond = ContentFinder<Texture2D>.Get("UI/Commands/羁绊", true);
    }
}
