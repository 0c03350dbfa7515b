/*
 * Immutable record pairing a field with two uint values that the reconciliation window shows side
 * by side.
 */
namespace CalmeFen.Nfc.Gui;

public record Reconciliation(Field Field, uint Value, uint ReconciliationValue);
