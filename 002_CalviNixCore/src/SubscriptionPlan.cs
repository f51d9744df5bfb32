namespace CalviNix.Core;

/// <summary>Тариф подписки: идентификатор, название, цена в рублях, срок в днях и необязательный бейдж.</summary>
public sealed record SubscriptionPlan(string Id, string Title, int PriceRub, int Days, string? Badge)
{
    /// <summary>Цена для отображения: «299 ₽», «1 399 ₽» (инвариантный формат, разделители разрядов заменены пробелами).</summary>
    public string PriceLabel =>
        PriceRub.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ") + " ₽";
}
