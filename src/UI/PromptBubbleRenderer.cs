using PatrolSuite.Utilities;
using Rage;
using Rage.Native;

namespace PatrolSuite.UI
{
    /// <summary>
    /// A key prompt drawn as a small panel over a point in the world, in the accent colour of its
    /// type, while the player is within the given distance of the point and it is on screen.
    /// </summary>
    public static class PromptBubbleRenderer
    {
        public static void DrawWorldBubble(Vector3 worldPosition, string title, string text, float maxDistance, PromptBubbleType type)
        {
            Ped player = Game.LocalPlayer.Character;
            if (!SafeEntity.Exists(player) || player.DistanceTo(worldPosition) > maxDistance)
                return;

            float x;
            float y;
            if (!NativeFunction.Natives.GET_SCREEN_COORD_FROM_WORLD_COORD<bool>(worldPosition.X, worldPosition.Y, worldPosition.Z, out x, out y))
                return;

            int r = 120, g = 190, b = 240;
            if (type == PromptBubbleType.Taser) { r = 250; g = 210; b = 40; }
            else if (type == PromptBubbleType.OCSpray) { r = 240; g = 130; b = 40; }
            else if (type == PromptBubbleType.Fuel) { r = 90; g = 210; b = 110; }

            TerminalRenderer.DrawRect(x, y, 0.160f, 0.052f, 8, 14, 20, 215);
            TerminalRenderer.DrawRect(x, y - 0.024f, 0.160f, 0.004f, r, g, b, 235);
            TerminalRenderer.DrawText(title, x, y - 0.021f, 0.300f, r, g, b, 255, true);
            TerminalRenderer.DrawText(text, x, y + 0.002f, 0.270f, 230, 235, 240, 255, true);
        }
    }
}
