/*
 * Delegate that takes a sender and a variable name and returns a value as an object.
 */
namespace DraneRia.Layout
{
    public delegate object UnknownVariableHandler(object sender, string name);
}
