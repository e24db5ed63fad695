/*
 * Names three states a value can take: off, preview and program.
 */
namespace SpyderPresetRecall
{
    public enum State
    {
        Off,
        Preview,
        Program
    }
}
