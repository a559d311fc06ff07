/*
 * Static entry point for showing messages and questions to the user through one IGuiMessage
 * implementation, which the host registers with Initialize. Every static method forwards to that
 * implementation, so Initialize must run first; until then the field is null and the calls throw
 * NullReferenceException. Methods without a title parameter take the title from GetTitle. Question
 * methods return the chosen button as GuiMessageResponseButton, or a bool, depending on the
 * overload.
 */
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class GuiMessage
    {
        /// <summary>
        /// Severity passed to the implementation. The static helpers choose Warning, Critical or
        /// Informational on the caller's behalf.
        /// </summary>
        public enum GuiMessageType
        {
            Informational,
            Warning,
            Critical,
            Question
        }

        /// <summary>
        /// The button the user chose; None is a separate value from the three buttons.
        /// </summary>
        public enum GuiMessageResponseButton
        {
            Positive,
            Neutral,
            Negative,
            None
        }

        /// <summary>
        /// Implemented by the host UI; the static methods below forward to these members one to
        /// one.
        /// </summary>
        public interface IGuiMessage
        {
            void ShowMessage(string title, string message, GuiMessageType messageType);
            void ShowError(string message);
            GuiMessageResponseButton ShowQuestion(
                string title,
                string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText);
            GuiMessageResponseButton ShowQuestion(string title,
                string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText,
                GuiMessageType messageType);
            /// <summary>
            /// checkBoxValue returns the state of the check box shown with dontShowAgainContent.
            /// </summary>
            GuiMessageResponseButton ShowQuestionWithCheckBox(
                string title,
                string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText,
                GuiMessageType messageType,
                MultiLinkLabelData dontShowAgainContent,
                out bool checkBoxValue);
            bool ShowQuestion(string title,
                string message,
                string yesButton);
            bool ShowQuestionWithLearnMore(string title,
                string message,
                string yesButton,
                string noButton,
                MultiLinkLabelData learnMoreContent);
            bool ShowYesNoQuestion(string title, string message);
            GuiMessageResponseButton ShowYesNoCancelQuestion(string title, string message);
            bool ShowYesNoQuestionWithType(string title, string message, GuiMessageType messageType);
        }

        /// <summary>
        /// Returns null before Initialize has been called.
        /// </summary>
        public static IGuiMessage Get()
        {
            return mGuiMessage;
        }

        /// <summary>
        /// Leaves any title set earlier unchanged, so GetTitle keeps returning the previous one.
        /// </summary>
        public static void Initialize(IGuiMessage plasticMessage)
        {
            mGuiMessage = plasticMessage;
        }

        /// <summary>
        /// Replaces both the implementation and the title. A null or empty title makes GetTitle
        /// fall back to the default.
        /// </summary>
        public static void Initialize(IGuiMessage plasticMessage, string title)
        {
            mGuiMessage = plasticMessage;
            mTitle = title;
        }

        public static void ShowWarning(string message)
        {
            mGuiMessage.ShowMessage(GetTitle(), message, GuiMessageType.Warning);
        }

        public static void ShowWarning(string title, string message)
        {
            mGuiMessage.ShowMessage(title, message, GuiMessageType.Warning);
        }

        public static bool ShowYesNoMessage(string title, string message, GuiMessageType messageType)
        {
            return mGuiMessage.ShowYesNoQuestionWithType(title, message, messageType);
        }

        /// <summary>
        /// Errors go through ShowMessage with the Critical type rather than through
        /// IGuiMessage.ShowError, and they use GetTitle.
        /// </summary>
        public static void ShowError(string message)
        {
            mGuiMessage.ShowMessage(GetTitle(), message, GuiMessageType.Critical);
        }

        public static void ShowInformation(string message)
        {
            mGuiMessage.ShowMessage(GetTitle(), message, GuiMessageType.Informational);
        }

        public static void ShowInformation(string title, string message)
        {
            mGuiMessage.ShowMessage(title, message, GuiMessageType.Informational);
        }

        public static GuiMessageResponseButton ShowQuestion(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText)
        {
            return mGuiMessage.ShowQuestion(
                title, message, positiveButtonText, neutralButtonText, negativeButtonText);
        }

        public static GuiMessageResponseButton ShowQuestion(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText,
            GuiMessageType messageType)
        {
            return mGuiMessage.ShowQuestion(
                title,
                message,
                positiveButtonText,
                neutralButtonText,
                negativeButtonText,
                messageType);
        }

        public static GuiMessageResponseButton ShowQuestionWithCheckBox(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText,
            GuiMessageType messageType,
            MultiLinkLabelData dontShowAgainContent,
            out bool checkBoxValue)
        {
            return mGuiMessage.ShowQuestionWithCheckBox(
                title,
                message,
                positiveButtonText,
                neutralButtonText,
                negativeButtonText,
                messageType,
                dontShowAgainContent,
                out checkBoxValue);
        }

        public static bool ShowQuestion(
            string title,
            string message,
            string yesButton)
        {
            return mGuiMessage.ShowQuestion(
                title,
                message,
                yesButton);
        }

        public static bool ShowQuestionWithLearnMore(
            string title,
            string message,
            string yesButton,
            string noButton,
            MultiLinkLabelData learnMoreContent)
        {
            return mGuiMessage.ShowQuestionWithLearnMore(
                title,
                message,
                yesButton,
                noButton,
                learnMoreContent);
        }

        public static bool ShowYesNoQuestion(string title, string message)
        {
            return mGuiMessage.ShowYesNoQuestion(title, message);
        }

        /// <summary>
        /// Unlike ShowYesNoQuestion, this takes its title from GetTitle.
        /// </summary>
        public static GuiMessageResponseButton ShowYesNoCancelQuestion(string message)
        {
            return mGuiMessage.ShowYesNoCancelQuestion(GetTitle(), message);
        }

        /// <summary>
        /// A null or empty stored title gives DEFAULT_TITLE.
        /// </summary>
        public static string GetTitle()
        {
            if (string.IsNullOrEmpty(mTitle))
                return DEFAULT_TITLE;
            return mTitle;
        }

        /// <summary>
        /// Shows a fixed informational notice under the current title.
        /// </summary>
        public static void ShowWorkInProgressInformation()
        {
            mGuiMessage.ShowMessage(GetTitle(),
                                    YET_TO_IMPLEMENT,
                                    GuiMessageType.Informational);
        }

        /// <summary>
        /// Shared by all callers in the process and replaced by each Initialize call.
        /// </summary>
        static IGuiMessage mGuiMessage;

        const string DEFAULT_TITLE = "Unity Version Control";
        const string YET_TO_IMPLEMENT = "We are currently working to add this functionality...";
        static string mTitle;
    }
}
