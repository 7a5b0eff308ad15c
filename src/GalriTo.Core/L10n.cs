/*
 * Maps each user-visible message key to a fixed pair of English and Arabic strings. The caller
 * passes a bool for Arabic and gets one half of the pair back, so adding a message means adding
 * both an enum member and its dictionary entry.
 */
namespace GalriTo.Core;

public enum L10nKey
{
    Home,
    Continue,
    NoContinueItems,
    PlayNow,
    Download,
    DownloadsTitle,
    DownloadsEmpty,
    DownloadWatchNow,
    DownloadPause,
    DownloadResume,
    DownloadCancel,
    DownloadDelete,
    DownloadStatusQueued,
    DownloadStatusDownloading,
    DownloadStatusPaused,
    DownloadStatusCompleted,
    DownloadStatusFailed,
    SignIn,
    Server,
    Username,
    Password,
    SignInEmptyFields,
    SignInFailed,
}

/// <summary>The English and Arabic text of each <see cref="L10nKey"/>.</summary>
public static class L10n
{
    /// <summary>
    /// Every L10nKey member needs an entry here, because Text indexes the dictionary directly: a
    /// key without one throws KeyNotFoundException instead of falling back to English.
    /// </summary>
    private static readonly Dictionary<L10nKey, (string English, string Arabic)> Strings = new()
    {
        [L10nKey.Home] = ("Home", "الرئيسية"),
        [L10nKey.Continue] = ("Continue watching", "متابعة المشاهدة"),
        [L10nKey.NoContinueItems] = ("Nothing to continue yet.", "لا يوجد ما تتابع مشاهدته بعد."),
        [L10nKey.PlayNow] = ("Play", "تشغيل"),
        [L10nKey.Download] = ("Download", "تحميل"),
        [L10nKey.DownloadsTitle] = ("Downloads", "التحميلات"),
        [L10nKey.DownloadsEmpty] = ("No downloads yet.", "لا توجد تحميلات بعد."),
        [L10nKey.DownloadWatchNow] = ("Watch now", "شاهد الآن"),
        [L10nKey.DownloadPause] = ("Pause", "إيقاف مؤقت"),
        [L10nKey.DownloadResume] = ("Resume", "استئناف"),
        [L10nKey.DownloadCancel] = ("Cancel", "إلغاء"),
        [L10nKey.DownloadDelete] = ("Delete", "حذف"),
        [L10nKey.DownloadStatusQueued] = ("Queued", "في الانتظار"),
        [L10nKey.DownloadStatusDownloading] = ("Downloading", "جارٍ التحميل"),
        [L10nKey.DownloadStatusPaused] = ("Paused", "متوقف مؤقتاً"),
        [L10nKey.DownloadStatusCompleted] = ("Downloaded", "تم التحميل"),
        [L10nKey.DownloadStatusFailed] = ("Failed", "فشل التحميل"),
        [L10nKey.SignIn] = ("Sign in", "تسجيل الدخول"),
        [L10nKey.Server] = ("Server address", "عنوان الخادم"),
        [L10nKey.Username] = ("Username", "اسم المستخدم"),
        [L10nKey.Password] = ("Password", "كلمة المرور"),
        [L10nKey.SignInEmptyFields] = ("Fill in the server, username and password.", "أدخل الخادم واسم المستخدم وكلمة المرور."),
        [L10nKey.SignInFailed] = ("Sign-in failed: check the server and your account.", "فشل تسجيل الدخول: تحقق من الخادم وحسابك."),
    };

    /// <summary>
    /// Both halves are fixed at startup, so Text(L10nKey.Download, false) always returns
    /// "Download", and passing true returns the Arabic half of that same pair.
    /// </summary>
    public static string Text(L10nKey key, bool arabic) => arabic ? Strings[key].Arabic : Strings[key].English;
}
