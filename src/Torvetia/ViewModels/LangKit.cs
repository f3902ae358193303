namespace Torvetia.ViewModels
{
    /// <summary>Текстове на екрана за продажба, които не идват от таблицата с низове.</summary>
    internal static class LangKit
    {
        /// <summary>Между сумата на отстъпката и имената на приложените правила.</summary>
        public const string SpaceRub = " (";
        /// <summary>Условие на ценово правило без избран обект.</summary>
        public const string WhateverEx = "всеки";
        public const string SubtitleArticleType = "Артикул № ";
        public const string ArticleGroup1 = "Група № ";
        public const string WhereTakeAPartner = "Клиент № ";
        public const string TermNo = "Условие № ";
    }
}
