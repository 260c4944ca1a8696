/*
 * Holds one purchasable Gold bundle and builds the default set of six bundles at a fixed rate of
 * 2.3 Gold per RUB.
 */
using System;
using System.Collections.Generic;

namespace FairyTailAwakened.Launcher
{
    public sealed class DonatePackage
    {
        public string Id { get; set; }
        public int AmountRub { get; set; }
        public int Gold { get; set; }

        /// <summary>
        /// Gold is rounded up in decimal arithmetic: 200 RUB gives 460 and 5000 gives 11500.
        /// Ceiling changes only fractional results, such as 1 RUB giving 3.
        /// </summary>
        public static List<DonatePackage> DefaultPackages()
        {
            int[] rubBundles = { 200, 600, 1000, 2000, 5000, 10000 };
            var packages = new List<DonatePackage>();
            foreach (var rub in rubBundles)
            {
                packages.Add(new DonatePackage
                {
                    Id = "donate-" + rub + "-rub",
                    AmountRub = rub,
                    Gold = (int)Math.Ceiling(rub * 2.3m)
                });
            }
            return packages;
        }
    }
}
