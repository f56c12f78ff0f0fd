/*
 * Holds process-wide static settings: display name and version, external page links, tracking and
 * data locations, update throttles and cache lifetimes. Also declares the exception type used for
 * ClickOnce deployment errors.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CryptoApp.Services.DataObjects;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Net;

namespace TelleBex
{
    /// <summary>
    /// Carries only a message; it adds no members beyond the base Exception.
    /// </summary>
    public class ClickOnceDeploymentException : Exception
    {
        public ClickOnceDeploymentException(string message) : base(message)
        {

        }
    }
}

namespace CryptoApp.Core
{
    public class App
    {
        public static readonly string AppName = "EvneRen";
        public static string Version = "1.1.94";
        public static readonly string FeatureRequestPage = "https://feedback.userreport.com/00000000-0000-0000-0000-000000000000/#ideas/recent";
        public static readonly string DownloadPage = "https://portfolio-app.example";
        public static readonly string SupportEmail = "mailto:support@portfolio-app.example";
        public static readonly string SupportTelegram = "https://t.me/example_support";
        public static readonly string StorePage = "ms-windows-store://pdp/?ProductId=YOUR_PRODUCT_ID";
        public static readonly string PrivacyPolicyPage = "https://portfolio-app.example/privacy-policy";
        public static string CoingeckoPage = "https://www.coingecko.com/";
        public static string PelmeTraEndpoint = "https://tracking.portfolio-app.example/";
        public static string PelmeTraApiKey = string.Empty;
        /// <summary>
        /// Evaluated once when App is first touched; Tracking sends it with every event as the
        /// source identity.
        /// </summary>
        public static string CurrentHostName = Dns.GetHostName();

        /// <summary>
        /// Both throttles are in seconds: 60 for a full update and 300 for a price refresh.
        /// </summary>
        public static int MinSecBetweenUpdateAll = 1 * 60;
        public static int MinSecBetweenRefreshPrices = 5 * 60;

        /// <summary>
        /// The user's Documents folder joined with the app name; Navigator opens this path through
        /// the shell for the openDbFolder key.
        /// </summary>
        public static string DbFolder = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EvneRen");

        public static string UniswapV3ApiKey = string.Empty;

        public static bool IsPackaged = false;

        /// <summary>
        /// Settable at runtime; they stay 0 until something assigns them.
        /// </summary>
        public static double PrimaryScreenHeight { get; set; }
        public static double PrimaryScreenWidth { get; set; }

        /// <summary>
        /// TimeSpan arguments are days, hours, minutes, seconds, so prices cache for 4 minutes and
        /// the daily chart and coin data for 12 hours.
        /// </summary>
        public static TimeSpan cachingTimeForPrice = new TimeSpan(0, 0, 4, 0);
        public static TimeSpan cachingTimeForDailyChart = new TimeSpan(0, 12, 0, 0);
        public static TimeSpan cachingTimeForCoinData = new TimeSpan(0, 12, 0, 0);
    }

}
