/*
 * Lists prompt bubble kinds with explicit values zero to three; Neutral is zero and so the
 * default.
 */
namespace PatrolSuite.UI
{
    public enum PromptBubbleType
    {
        Neutral = 0,
        Taser = 1,
        OCSpray = 2,
        Fuel = 3
    }
}
