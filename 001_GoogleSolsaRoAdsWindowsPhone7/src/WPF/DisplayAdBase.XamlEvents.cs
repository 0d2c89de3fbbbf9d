namespace Google.SolsaRo.Ads.WindowsPhone7.WPF
{
    using System.Windows;
    using System.Windows.Controls;

    public abstract partial class DisplayAdBase
    {
        /// <summary>
        /// Walks a loaded XAML ad and binds each element's XamlActions to the input events their
        /// names say: Click to a tap, TouchStarted and TouchFinished to the finger going down and
        /// up. Script actions run once, together, when the ad is bound.
        /// </summary>
        private void BindXamlEvents(FrameworkElement element)
        {
            this._XamlScript.Length = 0;
            this.BindXamlActions(element);
            if (this._XamlScript.Length > 0)
            {
                this.RunScripts(this._CurrentWorkflow, true, this._XamlScript.ToString(), new string[0]);
            }
        }

        private void BindXamlActions(FrameworkElement element)
        {
            foreach (XamlActions.ActionPair action in XamlActions.GetAllActions(element))
            {
                string message = action.Message;
                switch (action.ActionType)
                {
                    case XamlActions.ActionType.Click:
                        element.Tap += (a, c) => this.RunXamlAction(message);
                        break;
                    case XamlActions.ActionType.Script:
                        if (message.StartsWith("gmsg://"))
                        {
                            CommandHandler.HandleCommand(this._CurrentWorkflow, message);
                        }
                        else
                        {
                            this._XamlScript.AppendLine(message);
                        }
                        break;
                    case XamlActions.ActionType.TouchStarted:
                        element.MouseLeftButtonDown += (a, c) => this.RunXamlAction(message);
                        break;
                    case XamlActions.ActionType.TouchFinished:
                        element.MouseLeftButtonUp += (a, c) => this.RunXamlAction(message);
                        break;
                }
            }

            if (element is Panel)
            {
                foreach (UIElement child in ((Panel) element).Children)
                {
                    if (child is FrameworkElement) this.BindXamlActions((FrameworkElement) child);
                }
            }
            else if (element is ContentControl && ((ContentControl) element).Content is FrameworkElement)
            {
                this.BindXamlActions((FrameworkElement) ((ContentControl) element).Content);
            }
            else if (element is Border && ((Border) element).Child is FrameworkElement)
            {
                this.BindXamlActions((FrameworkElement) ((Border) element).Child);
            }
        }

        /// <summary>
        /// A gmsg:// message goes to the current workflow's command handling, as the logic
        /// control's notifications do; any other message is evaluated in the logic control.
        /// </summary>
        private void RunXamlAction(string message)
        {
            if (message.StartsWith("gmsg://"))
            {
                CommandHandler.HandleCommand(this._CurrentWorkflow, message);
            }
            else
            {
                this.RunScripts(this._CurrentWorkflow, true, message, new string[0]);
            }
        }
    }
}
