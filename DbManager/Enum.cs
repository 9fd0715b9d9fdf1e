namespace DbManager.Enum
{
    public static class ItemEnum
    {
        /// <summary>Items.Type.</summary>
        public enum EnumItemTypes : byte { Article = 0, SellArticle = 1, Kit = 2 }

        public const int ItemTypes_Kit = (int)EnumItemTypes.Kit;
    }

    public static class BalanceEnum
    {
        /// <summary>Balances.TypeOperation: the same values as Common.Enum.TypeOperation (D, a PC-operated scale, reads its bag mask).</summary>
        public enum TBalanceTypeOperation : byte { S = 0, D = 1 }
    }
}
