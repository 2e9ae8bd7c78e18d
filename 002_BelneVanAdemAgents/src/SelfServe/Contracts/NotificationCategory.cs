/*
 * Separates notifications into analytics and data security kinds; Analytics is the default.
 */
namespace BelneVan.Adem.Agents.SelfServe.Contracts;

public enum NotificationCategory
{
    Analytics,
    DataSecurity
}
