/*
 * Holds one reader's ID, name and two card flags for a bound view, raising PropertyChanged with
 * the property's name on every set, even when the new value equals the old one.
 */
using System;
using System.ComponentModel;

/// <summary>
/// A reader as the window shows it; each change is notified to a bound view.
/// </summary>
public sealed class ReaderState : INotifyPropertyChanged
{
    private Guid readerID;
    private string readerName;
    private bool cardPresent;
    private bool readingCard;

    public event PropertyChangedEventHandler PropertyChanged;

    public Guid ReaderID
    {
        get { return this.readerID; }
        set { this.readerID = value; this.OnPropertyChanged(nameof(ReaderID)); }
    }

    public string ReaderName
    {
        get { return this.readerName; }
        set { this.readerName = value; this.OnPropertyChanged(nameof(ReaderName)); }
    }

    public bool CardPresent
    {
        get { return this.cardPresent; }
        set { this.cardPresent = value; this.OnPropertyChanged(nameof(CardPresent)); }
    }

    public bool ReadingCard
    {
        get { return this.readingCard; }
        set { this.readingCard = value; this.OnPropertyChanged(nameof(ReadingCard)); }
    }

    private void OnPropertyChanged(string propertyName)
    {
        // With no subscriber the null-conditional call raises nothing, so properties can be set
        // before any view binds.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
