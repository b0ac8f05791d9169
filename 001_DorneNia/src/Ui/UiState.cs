namespace DorneNia.Ui
{
    /// <summary>상태 표시줄의 상태(색은 UiColors.ForState).</summary>
    public enum UiState { Ready, Working, Success, Warn, Error }
}
