/*
 * Notification severity levels, declared from least to most urgent: Info, Warning, Critical.
 */
using System.Runtime.Versioning;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace MiteZo.UI.Services;

public enum NotificationLevel { Info, Warning, Critical }
