/*
 * Dialog that lists the unlocked, visible fields with the values sent and the values read back,
 * and returns the user's Yes or No as DialogResult. The constructor filters both lists the same
 * way and throws unless the values and the fields match in count and order. So every
 * Reconciliation row it builds carries equal values.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CalmeFen.Nfc.Gui;

public partial class ReconciliationWindow : INotifyPropertyChanged
{
    public ReconciliationWindow(IList<FieldValue> fieldValues, IList<FieldValue> reconciliationFieldValues)
    {
        // Keeps the window 50 units shorter than the screen's work area.
        MaxHeight = SystemParameters.WorkArea.Height - 50;
        InitializeComponent();
        // Lets the XAML bind to Items on this window.
        DataContext = this;

        var fieldValuesCollection = GetRelevantFieldValues(fieldValues);

        var reconciliationFieldValuesCollection = GetRelevantFieldValues(reconciliationFieldValues);

        // SequenceEqual also fails on a different count or order, so an extra or reordered entry
        // throws.
        if (!fieldValuesCollection.Select(x => x.Value).SequenceEqual(reconciliationFieldValuesCollection.Select(x => x.Value)))
        {
            throw new("The values retrieved from the device do not match the ones that were sent.");
        }

        if (!fieldValuesCollection.Select(x => x.Field).SequenceEqual(reconciliationFieldValuesCollection.Select(x => x.Field)))
        {
            throw new("The fields retrieved from the device do not match the ones that were sent.");
        }

        // Zip is deferred, so the rows are built again from the two filtered lists each time the
        // binding enumerates Items.
        Items = fieldValuesCollection.Zip(reconciliationFieldValuesCollection, (fieldValue, reconciliationFieldValue) => new Reconciliation(fieldValue.Field, fieldValue.Value, reconciliationFieldValue.Value));
    }

    private static List<FieldValue> GetRelevantFieldValues(IList<FieldValue> fieldValues)
    {
        // The property pattern also drops entries whose Field is null.
        return fieldValues
            .Where(x => x.Field is { IsLocked: false, IsVisible: true })
            .ToList();
    }

    private IEnumerable<Reconciliation> items;

    public IEnumerable<Reconciliation> Items
    {
        get => items;
        set
        {
            // Skips the notification when the same reference is assigned again.
            if (Equals(value, items)) return;
            items = value;
            OnPropertyChanged();
        }
    }

    private void No(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns false to the caller.
        DialogResult = false;
        Close();
    }

    private void Yes(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new(propertyName));
    }
}
