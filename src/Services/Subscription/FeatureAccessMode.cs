/*
 * Three feature access levels; explicit values rank Blocked lowest and Full highest.
 */
using SalonManagement.Models;
using SalonManagement.Models.Subscription;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Subscription;

public enum FeatureAccessMode
{
    Blocked = 0,
    ReadOnly = 1,
    Full = 2,
}
