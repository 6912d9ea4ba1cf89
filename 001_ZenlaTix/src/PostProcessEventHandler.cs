/*
 * Event delegate type that passes the sender and a PostProcessEventArgs to subscribers.
 */
namespace ZenlaTix
{
    public delegate void PostProcessEventHandler(object sender, PostProcessEventArgs e);
}
