/*
 * Handler signature for replacement events; a handler refuses the replacement by clearing
 * args.Replace.
 */
namespace Basics {

    public delegate void EventHandlerWithObjReplacement<T>(object sender, EventArgsWithObjReplacement<T> args);
}
