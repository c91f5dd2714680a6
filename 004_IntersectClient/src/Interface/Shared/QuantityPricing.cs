using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// Currency and unit price shown by the shared quantity-confirmation modal, and whether the
/// amount is earned or spent.
/// </summary>
public sealed record QuantityPricing(ItemDescriptor Currency, long UnitPrice, bool Earning = false);
