/*
 * Tests that ReaderViewModel fills its reader list from SmartCardReader objects, and that its
 * delete command hands the GUID it is executed with to the handlers registered at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBMETRO.SmartCard.SignalR.Common;
using Xunit;

public class ReaderViewModelTests
{
    [Fact]
    public void LoadReadersFillsReadersAndNotifies()
    {
        var model = new ReaderViewModel();
        int notified = 0;
        model.PropertyChanged += (s, e) => notified++;
        var readers = new List<SmartCardReader> { new SmartCardReader(Guid.NewGuid(), "Reader A", "PC"), new SmartCardReader(Guid.NewGuid(), "Reader B", "PC") };
        model.LoadReaders(readers);

        Assert.Equal(readers.Select(x => x.ReaderID), model.Readers.Select(x => x.ReaderID));
        Assert.Equal(new[] { "Reader A", "Reader B" }, model.Readers.Select(x => x.ReaderName));
        Assert.All(model.Readers, x => Assert.False(x.CardPresent || x.ReadingCard));
        // Loading two readers must raise exactly three PropertyChanged events.
        Assert.Equal(3, notified);
    }

    [Fact]
    public void DeleteCommandHandsItsGuidToTheHandler()
    {
        var model = new ReaderViewModel();
        var received = new List<Guid>();
        ReaderSelectedEventHandler handler = (s, e) => received.Add(e.readerId);
        model.AddReaderHandler(handler);
        Guid id = Guid.NewGuid();
        model.deleteCommand.Execute(id);
        // The handler is removed before the second Execute, so only the first GUID is recorded;
        // the empty handler added afterwards receives the second.
        model.RemoveReaderHandler(handler);
        model.AddReaderHandler((s, e) => { });
        model.deleteCommand.Execute(Guid.NewGuid());

        Assert.Equal(new[] { id }, received);
    }
}
