namespace FenveTro.MVVM.Enums
{
    // The dashboard's tile kinds; 1 to 7 are also the numbers of the server's tile order.
    public enum TileNumbers
    {
        Offline = 0,
        Workout = 1,
        Live = 2,
        DORVEFENTv = 3,
        News = 4,
        Nutrition = 5,
        Alarm = 6,
        Custom = 7,
        GetStarted = 8
    }

    public enum WorkoutTypes
    {
        OnDemand = 0,
        Custom = 1,
        Live = 2
    }

    public enum NutritionType
    {
        Video = 0,
        Recipe = 1,
        Pdf = 2,
        PDF = Pdf
    }

    // As the server stores it (and RegisterModel.Gender): 0 male, 1 female.
    public enum GenderType
    {
        Male = 0,
        Female = 1
    }

    // The user's answer to the rate-the-app prompt.
    public enum AppRateTypes
    {
        None = 0,
        Rated = 1,
        GaveFeedback = 2,
        AskAgain = 3,
        NotAskedAfterVersionUpdate = 4
    }
}
