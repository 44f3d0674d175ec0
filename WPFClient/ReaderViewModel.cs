/*
 * Backs a WPF view with two observable collections, one of reader states and one of CardReaderHub
 * connections, and turns each change in either into a PropertyChanged notification. LoadReaders
 * fills the reader collection from SmartCardReader records. The nested DeleteReaderCommand,
 * exposed as deleteCommand, passes the Guid it is executed with to OnDelete, which raises the
 * handlers registered through AddReaderHandler. Handler registration for both notifications and
 * for the command's CanExecuteChanged uses the same lock-free compare-and-swap loop.
 */
#region Using

using OBMETRO.SmartCard.Communication;
using OBMETRO.SmartCard.SignalR.Common;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
#endregion

public sealed class ReaderViewModel : INotifyPropertyChanged
{
    #region ReaderViewModel
    ReaderSelectedEventHandler ReaderNotif;
    PropertyChangedEventHandler PropertyChangedNotif;
    ObservableCollection<ReaderState> _Readers = new ObservableCollection<ReaderState>();
    ObservableCollection<CardReaderHub> _Connections = new ObservableCollection<CardReaderHub>();

    public ReaderViewModel()
    {
        // With these subscriptions, every Add or Remove on either collection raises
        // PropertyChanged.
        _Readers.CollectionChanged += onReaderPropertyChanged;
        _Connections.CollectionChanged += onClientPropertyChanged;
        deleteCommand = new DeleteReaderCommand(this);
    }

    public void AddReaderHandler(ReaderSelectedEventHandler action)
    {
        ReaderSelectedEventHandler handler = ReaderNotif;

        ReaderSelectedEventHandler oldHandler;

        // The loop captures the current delegate and builds a combined one. CompareExchange stores
        // it only if the field still holds the captured value; otherwise it returns the newer
        // value and the loop retries with it, so concurrent registrations are not lost.
        do
        {
            oldHandler = handler;

            ReaderSelectedEventHandler newHandler = (ReaderSelectedEventHandler)Delegate.Combine(oldHandler, action);
            handler = System.Threading.Interlocked.CompareExchange(ref ReaderNotif, newHandler, oldHandler);

        } while (handler != oldHandler);
    }

    public void RemoveReaderHandler(ReaderSelectedEventHandler action)
    {
        ReaderSelectedEventHandler handler = ReaderNotif;

        ReaderSelectedEventHandler oldHandler;

        do
        {
            oldHandler = handler;

            // Delegate.Remove returns the delegate unchanged when action is not registered, and
            // returns null once the last handler is removed.
            ReaderSelectedEventHandler newHandler = (ReaderSelectedEventHandler)Delegate.Remove(oldHandler, action);
            handler = System.Threading.Interlocked.CompareExchange(ref ReaderNotif, newHandler, oldHandler);

        } while (handler != oldHandler);
    }

    public ICommand deleteCommand { get; set; }

    /// <summary>
    /// The add and remove accessors run the same compare-and-swap loop as AddReaderHandler, on the
    /// PropertyChanged delegate field.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            PropertyChangedEventHandler handler = PropertyChangedNotif;

            PropertyChangedEventHandler oldHandler;

            do
            {
                oldHandler = handler;

                PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(oldHandler, value);

                handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedNotif, newHandler, oldHandler);

            } while (handler != oldHandler);
        }
        remove
        {
            PropertyChangedEventHandler handler = PropertyChangedNotif;

            PropertyChangedEventHandler oldHandler;

            do
            {
                oldHandler = handler;

                PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(oldHandler, value);

                handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedNotif, newHandler, oldHandler);

            } while (handler != oldHandler);
        }
    }

    public void RaisePropertyChanged(string propertyName)
    {
        if (PropertyChangedNotif != null)
        {
            PropertyChangedNotif(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    #region Readers
    public ObservableCollection<ReaderState> Readers
    {
        get { return _Readers; }
    }
    #endregion

    #region ConnectedClients

    public ObservableCollection<CardReaderHub> Clients
    {
        get { return _Connections; }
    }
    #endregion

    private void OnDelete(Guid readerId)
    {
        // ReaderNotif is invoked without a null check, so a handler must be registered through
        // AddReaderHandler before a delete runs.
        ReaderNotif(this, new ReaderSelectedEventArgs(readerId));
    }

    private void onClientPropertyChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(StringLookup.GetString(-1527870252));
    }

    public void LoadReaders(List<SmartCardReader> readers)
    {
        // Readers are appended, not replaced. Each Add raises CollectionChanged, and with it one
        // PropertyChanged, and the call after the loop raises one more, so loading three readers
        // gives four notifications.
        foreach (var reader in readers)
        {
            var readerModel = new ReaderState();
            readerModel.ReaderID = reader.ReaderID;
            readerModel.ReaderName = reader.ReaderDescription;
            readerModel.CardPresent = false;
            readerModel.ReadingCard = false;

            _Readers.Add(readerModel);
        }
        RaisePropertyChanged(StringLookup.GetString(-1527870238));
    }

    private void onReaderPropertyChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(StringLookup.GetString(-1527870238));
    }
    #endregion

    #region DeleteReaderCommand
    public sealed class DeleteReaderCommand : ICommand
    {
        readonly ReaderViewModel _owner;
        EventHandler eh;

        public DeleteReaderCommand(ReaderViewModel owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Returns true for any parameter, so a bound control stays enabled.
        /// </summary>
        public bool CanExecute(object param) { return true; }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                EventHandler handler = eh;

                EventHandler oldHandler;

                do
                {
                    oldHandler = handler;

                    EventHandler newHandler = (EventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref eh, newHandler, oldHandler);

                } while (handler != oldHandler);
            }
            remove
            {
                EventHandler handler = eh;

                EventHandler oldHandler;

                do
                {
                    oldHandler = handler;

                    EventHandler newHandler = (EventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref eh, newHandler, oldHandler);

                } while (handler != oldHandler);
            }
        }

        public void Execute(object param)
        {
            // The parameter is unboxed to Guid: null throws NullReferenceException and any other
            // type throws InvalidCastException.
            _owner.OnDelete((Guid)param);
        }
    }
    #endregion
}
