// Stands in for the game's Zorro.UI.Modal types: the modal dialog with its header and button options.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zorro.UI.Modal
{
    public abstract class ModalOption
    {
    }

    public class DefaultHeaderModalOption : ModalOption
    {
        public string title;
        public string body;

        public DefaultHeaderModalOption(string title, string body)
        {
            this.title = title;
            this.body = body;
        }
    }

    public class ModalButtonsOption : ModalOption
    {
        public Option[] buttons;

        public ModalButtonsOption(Option[] buttons)
        {
            this.buttons = buttons ?? Array.Empty<Option>();
        }

        public class Option
        {
            public string text;
            public Action onClick;

            public Option(string text, Action onClick)
            {
                this.text = text;
                this.onClick = onClick;
            }
        }
    }

    public class Modal : MonoBehaviour
    {
        public static readonly List<Modal> Open = new List<Modal>();

        public ModalOption header;
        public ModalOption content;
        public Action onClosed;

        /// <summary>
        /// Here a bare object is made and the header is only logged, unlike the game, which shows
        /// the modal's UI; a button option runs only through Close.
        /// </summary>
        public static Modal OpenModal(ModalOption header, ModalOption content, Action onClosed)
        {
            var gameObject = new GameObject("Modal");
            var modal = gameObject.AddComponent<Modal>();
            modal.header = header;
            modal.content = content;
            modal.onClosed = onClosed;
            Open.Add(modal);
            if (header is DefaultHeaderModalOption text) Debug.Log("[Modal] " + text.title + ": " + text.body);
            return modal;
        }

        public void Close(int buttonIndex)
        {
            if (content is ModalButtonsOption buttons && buttonIndex >= 0 && buttonIndex < buttons.buttons.Length)
                buttons.buttons[buttonIndex].onClick?.Invoke();
            Open.Remove(this);
            onClosed?.Invoke();
            Destroy(gameObject);
        }
    }
}
