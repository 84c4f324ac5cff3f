/*
 * Notice severities; Alert shares Warning's value.
 */
namespace GalraVia.Inventario.UI;

public enum NoticeKind { Information, Success, Warning, Error, Alert = Warning }
