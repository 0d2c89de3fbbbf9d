/*
 * Defines four attached string properties, Click, Script, TouchStarted and TouchFinished, which
 * elements set through the public setters. GetAllActions reads them back from one element and
 * turns each into ActionPair records tagged with that property's kind. A value wrapped in square
 * brackets is split on commas into several trimmed messages; any other value is a single message.
 * There are no public getters, so only code in this assembly reads the values back.
 */
namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public static class XamlActions
    {
        private static readonly DependencyProperty ClickProperty = DependencyProperty
            .RegisterAttached("Click", typeof (string), typeof (XamlActions), null);

        private static readonly DependencyProperty ScriptProperty = DependencyProperty
            .RegisterAttached("Script", typeof (string), typeof (XamlActions), null);

        private static readonly DependencyProperty TouchStartedProperty = DependencyProperty
            .RegisterAttached("TouchStarted", typeof (string), typeof (XamlActions), null);

        private static readonly DependencyProperty TouchFinishedProperty = DependencyProperty
            .RegisterAttached("TouchFinished", typeof (string), typeof (XamlActions), null);

        public static void SetClick(DependencyObject obj, string action)
        {
            obj.SetValue(ClickProperty, action);
        }

        public static void SetScript(DependencyObject obj, string action)
        {
            obj.SetValue(ScriptProperty, action);
        }

        public static void SetTouchStarted(DependencyObject obj, string action)
        {
            obj.SetValue(TouchStartedProperty, action);
        }

        public static void SetTouchFinished(DependencyObject obj, string action)
        {
            obj.SetValue(TouchFinishedProperty, action);
        }

        internal static IEnumerable<ActionPair> GetAllActions(DependencyObject obj)
        {
            // Union compares ActionPair by reference, because it does not override Equals, and
            // every pair is a new object, so none are dropped. The results come in the order
            // Click, Script, TouchStarted, TouchFinished.
            return InterpretAction(obj, ClickProperty, ActionType.Click)
                .Union(InterpretAction(obj, ScriptProperty, ActionType.Script))
                .Union(InterpretAction(obj, TouchStartedProperty, ActionType.TouchStarted))
                .Union(InterpretAction(obj, TouchFinishedProperty, ActionType.TouchFinished));
        }

        private static IEnumerable<ActionPair> InterpretAction(
            DependencyObject obj, DependencyProperty property, ActionType type)
        {
            var value = (string) obj.GetValue(property);
            // An unset property yields no actions.
            if (value == null) yield break;

            // "go" gives the single message "go". "[a, b]" strips the brackets, splits and trims
            // to give "a" and "b". "[]" gives one empty message, because splitting an empty string
            // returns one element.
            if (!value.StartsWith("[") || !value.EndsWith("]"))
            {
                yield return new ActionPair { ActionType = type, Message = value };
                yield break;
            }

            foreach (var message in
                value.Substring(1, value.Length - 2).Split(',').Select(a => a.Trim()))
            {
                yield return new ActionPair { ActionType = type, Message = message };
            }
        }

        internal enum ActionType
        {
            Click,
            Script,
            TouchStarted,
            TouchFinished
        }

        /// <summary>
        /// A plain carrier with public fields, created only by InterpretAction.
        /// </summary>
        internal class ActionPair
        {
            public ActionType ActionType;
            public string Message;
        }
    }
}
