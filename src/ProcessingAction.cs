/*
 * Processing kinds; SwitchRequest passes Switch's name to its base constructor.
 */
namespace Elravan.Server
{
    public enum ProcessingAction
    {
        Batch = 0,
        Init = 1,
        Switch = 2,
    }
}
