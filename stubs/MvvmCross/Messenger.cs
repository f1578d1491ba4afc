// Stands in for the MvvmCross Messenger plugin (MvvmCross.Plugin.Messenger). Not the program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.Plugin.Messenger
{
    public abstract class MvxMessage
    {
        public object Sender { get; private set; }

        protected MvxMessage(object sender)
        {
            Sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }
    }

    public enum MvxReference { Weak, Strong }

    public sealed class MvxSubscriptionToken : IDisposable
    {
        private readonly Action _dispose;
        private readonly object[] _dependents;

        public Guid Id { get; }

        public MvxSubscriptionToken(Guid id, Action disposeMe, params object[] dependentObjects)
        {
            Id = id;
            _dispose = disposeMe;
            _dependents = dependentObjects;
        }

        public void Dispose() => _dispose?.Invoke();
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage;
        void Unsubscribe<TMessage>(MvxSubscriptionToken mvxSubscriptionId) where TMessage : MvxMessage;
        int CountSubscriptionsFor<TMessage>() where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
        void Publish(MvxMessage message);
        void Publish(MvxMessage message, Type messageType);
    }

    /// <summary>Weak subscriptions hold the delivery target weakly (the token keeps the delegate), as MvvmCross does.</summary>
    public class MvxMessenger : IMvxMessenger
    {
        private enum Runner { Publisher, Main, Pool }

        private sealed class Subscription
        {
            public Guid Id;
            public Runner Runner;
            public Delegate Strong;
            public WeakReference Target;
            public MethodInfo Method;
            public bool IsStatic;

            public Delegate Action
            {
                get
                {
                    if (Strong != null) return Strong;
                    if (IsStatic) return null;
                    var t = Target.Target;
                    return t == null ? null : Method.CreateDelegate(typeof(Action<>).MakeGenericType(Method.GetParameters()[0].ParameterType), t);
                }
            }

            public bool IsAlive => Strong != null || Target.IsAlive;
        }

        private readonly Dictionary<Type, List<Subscription>> _subs = new Dictionary<Type, List<Subscription>>();
        private readonly object _lock = new object();

        /// <summary>
        /// The tag argument is dropped here and in the two methods below. MvvmCross keeps it with
        /// the subscription so that the messenger can be asked which tags have subscribers.
        /// </summary>
        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage
            => Add(deliveryAction, reference, Runner.Publisher);

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage
            => Add(deliveryAction, reference, Runner.Main);

        public MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction, MvxReference reference = MvxReference.Weak, string tag = null) where TMessage : MvxMessage
            => Add(deliveryAction, reference, Runner.Pool);

        private MvxSubscriptionToken Add<TMessage>(Action<TMessage> action, MvxReference reference, Runner runner) where TMessage : MvxMessage
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var s = new Subscription { Id = Guid.NewGuid(), Runner = runner };
            if (reference == MvxReference.Strong || action.Target == null) s.Strong = action;
            else { s.Target = new WeakReference(action.Target); s.Method = action.Method; }
            lock (_lock)
            {
                if (!_subs.TryGetValue(typeof(TMessage), out var list)) _subs[typeof(TMessage)] = list = new List<Subscription>();
                list.Add(s);
            }
            return new MvxSubscriptionToken(s.Id, () => Remove(typeof(TMessage), s.Id), action);
        }

        private void Remove(Type type, Guid id)
        {
            lock (_lock) { if (_subs.TryGetValue(type, out var list)) list.RemoveAll(x => x.Id == id); }
        }

        public void Unsubscribe<TMessage>(MvxSubscriptionToken mvxSubscriptionId) where TMessage : MvxMessage
        {
            if (mvxSubscriptionId != null) Remove(typeof(TMessage), mvxSubscriptionId.Id);
        }

        public int CountSubscriptionsFor<TMessage>() where TMessage : MvxMessage
        {
            lock (_lock) { return _subs.TryGetValue(typeof(TMessage), out var l) ? l.Count(s => s.IsAlive) : 0; }
        }

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage => Publish(message, typeof(TMessage));

        public void Publish(MvxMessage message) => Publish(message, message.GetType());

        public void Publish(MvxMessage message, Type messageType)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            List<Subscription> list;
            lock (_lock)
            {
                if (!_subs.TryGetValue(messageType, out var l)) return;
                l.RemoveAll(s => !s.IsAlive);
                list = l.ToList();
            }
            foreach (var s in list)
            {
                var action = s.Action;
                if (action == null) continue;
                void Deliver() => action.DynamicInvoke(message);
                switch (s.Runner)
                {
                    case Runner.Main:
                        MvxMainThreadDispatcher.Invoke(Deliver);
                        break;
                    case Runner.Pool:
                        Task.Run(() => { try { Deliver(); } catch (Exception ex) { Console.Error.WriteLine("mvx: message delivery failed: " + ex); } });
                        break;
                    default:
                        try { Deliver(); }
                        catch (TargetInvocationException ex) when (ex.InnerException != null)
                        {
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        }
                        break;
                }
            }
        }
    }
}
