namespace FenveTro.MVVM
{
    // Fonts are loaded by the platform (the Android side keeps them in Session); the name stays for its views.
    public static class FontCache { }
}
