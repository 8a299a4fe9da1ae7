using System;
using System.Collections.Generic;

namespace Koercitimeter.Common
{
    /// <summary>
    /// Process-wide singleton that dispatches messages by integer code. Handlers run on the
    /// sender's thread, and lazy creation is not locked.
    /// </summary>
    public class CMessageBus
    {
        //Класc - одиночка
        private static CMessageBus _instance;

        //Сообщения для рассылки всем подписчикам. Ключ - номер сообщения
        private Dictionary<int, MessageDelegate> _messages;
        
        public static CMessageBus getInstance()
        {
            if (_instance == null)
                _instance = new CMessageBus();

            return _instance;
        }

        //Конструктор
        private CMessageBus()
        {
            _messages = new Dictionary<int, MessageDelegate>();
        }

        /// <summary>
        /// Returns the delegate as an opaque token; only this exact object can later unsubscribe
        /// the handler.
        /// </summary>
        public Object subscribeToMessage(int messageCode, Action<Object> onMessage)
        {
            //Создаем делегат
            MessageDelegate d = new MessageDelegate(onMessage);

            //Если такой код сообщения уже есть в списке, то добавляем метод к его вызове, иначе - создаем новую запись
            if (_messages.ContainsKey(messageCode))
            {
                if (_messages[messageCode] == null)
                    _messages[messageCode] = d;
                else
                    _messages[messageCode] = (MessageDelegate)Delegate.Combine(_messages[messageCode], d);
            }
            else
                _messages.Add(messageCode, d);

            return d;
        }

        public void unsubscribeFromMessage(int messageCode, Object messageDelegate)
        {
            //Если такой код сообщения есть в списке, то удаляем метод из его вызова
            MessageDelegate d = messageDelegate as MessageDelegate;
            if (d == null)
                return;

            if (_messages.ContainsKey(messageCode))
            {
                // Removing the last handler leaves a null entry, which subscribe and sendMessage
                // both handle.
                _messages[messageCode] = (MessageDelegate)Delegate.Remove(_messages[messageCode], d);
            }

        }

        //Событие, вызывающее обработчик сообщения
        private delegate void MessageDelegate(Object arg);
        private event MessageDelegate messageDelegate;


        public void sendMessage(int messageCode, Object arg)
        {
            if (!_messages.ContainsKey(messageCode))
                return;

            MessageDelegate d = _messages[messageCode];

            // Handlers are called synchronously; an exception thrown by one stops the rest and
            // reaches the sender.
            if (d != null)
                d(arg);
        }
    }
}
