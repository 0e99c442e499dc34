namespace Elravan.Common
{
    public enum TaskQueueMode
    {
        /// <summary>
        /// Tasks run in the order they were added.
        /// </summary>
        Default,
    }
}
