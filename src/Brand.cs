using UnityEngine;

namespace Torrara
{
    /// <summary>
    /// The mod's name and logo, which depend on whether the Minecraft part is present: with it
    /// the mod is Torrara, without it KillNet. The links point to where the mod is published.
    /// </summary>
    internal static class Brand
    {
        /// <summary>
        /// Read on every access, never cached, so the name, title and logo always follow the
        /// current value of Plugin.WithMinecraft.
        /// </summary>
        public static bool Craft => Plugin.WithMinecraft;
        public static string Name => Craft ? "TORRARA" : "KILLNET";
        public static string Title => Craft ? "Torrara" : "KillNet";
        public static Sprite Logo => Craft ? Ui.Logo : Ui.NetLogo;

        public const string ThunderstoreUrl = "https://thunderstore.example/c/ultrakill/p/ZenviNex/KillNet/";
        public const string GithubUrl = "https://code.example/zenletro/KillNet";
        public const string NexusUrl = "https://mods.example/ultrakill/mods/221";
        public const string DiscordUrl = "https://chat.example/invite/killnet";
    }
}
