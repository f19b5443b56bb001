/*
 * Handler signature for events whose EventArgsWithIndex names the position of the element
 * concerned.
 */
namespace Basics {

    public delegate void EventHandlerWithIndex(object sender, EventArgsWithIndex args);
}
