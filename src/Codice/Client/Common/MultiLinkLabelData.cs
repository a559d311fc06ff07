/*
 * Holds label text with links, pairing LinkNames[i] with LinkActions[i]. Each action is either a
 * URL string or an Action delegate stored as object, so consumers must test its type before using
 * it.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class MultiLinkLabelData
    {
        public string Text;
        public List<string> LinkNames;
        public List<object> LinkActions;

        public MultiLinkLabelData(string text, List<string> linkNames, List<string> linkUrls)
        {
            Text = text;
            LinkNames = linkNames;
            // The URLs are copied into a new object list, while the names list is kept as the
            // caller's own instance.
            LinkActions = new List<object>(linkUrls.ToArray());
        }

        public MultiLinkLabelData(string text, List<string> linkNames, List<Action> linkActions)
        {
            Text = text;
            LinkNames = linkNames;
            LinkActions = new List<object>(linkActions.ToArray());
        }

        public MultiLinkLabelData(string text, string linkName, string linkUrl)
        {
            Text = text;
            LinkNames = new List<string>() { linkName };
            LinkActions = new List<object>() { linkUrl };
        }

        public MultiLinkLabelData(string text, string linkName, Action linkAction)
        {
            Text = text;
            LinkNames = new List<string>() { linkName };
            LinkActions = new List<object>() { linkAction };
        }

        /// <summary>
        /// Uses empty lists rather than null, so consumers can iterate without checks.
        /// </summary>
        public MultiLinkLabelData(string text)
        {
            Text = text;
            LinkNames = new List<string>();
            LinkActions = new List<object>();
        }
    }
}
