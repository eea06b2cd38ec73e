namespace SyvoTia.Windows.Bootstrap;

/// <summary>Один вариант продления: срок в месяцах, сумма к оплате за этот срок, сумма по прейскуранту и скидка за срок.</summary>
internal sealed record RenewalOption(int Months, decimal Amount, decimal ListAmount, int PeriodDiscount);
