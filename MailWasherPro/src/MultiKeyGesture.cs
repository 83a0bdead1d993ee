using System.Windows.Input;

namespace MailWasherPro.Shared
{
    /// <summary>
    /// A gesture made of several keys typed one after another with the given modifiers held. It
    /// matches on the key press that completes the sequence; a wrong key starts it over.
    /// </summary>
    public class MultiKeyGesture : InputGesture
    {
        private readonly Key[] keys;
        private readonly ModifierKeys modifiers;
        private int position;
        private InputEventArgs lastInput;
        private bool lastResult;

        public MultiKeyGesture(Key[] keys, ModifierKeys modifiers)
        {
            this.keys = keys;
            this.modifiers = modifiers;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs args = inputEventArgs as KeyEventArgs;
            if (args == null || args.IsRepeat || args.RoutedEvent != Keyboard.KeyDownEvent)
            {
                return false;
            }
            // The same key press is offered once for each element on its route; it counts once.
            if (ReferenceEquals(args, lastInput))
            {
                return lastResult;
            }
            lastInput = args;

            Key key = args.Key == Key.System ? args.SystemKey : args.Key;
            if (Keyboard.Modifiers == modifiers && key == keys[position])
            {
                position++;
            }
            else
            {
                position = (Keyboard.Modifiers == modifiers && key == keys[0]) ? 1 : 0;
            }

            lastResult = position == keys.Length;
            if (lastResult)
            {
                position = 0;
            }
            return lastResult;
        }
    }
}
