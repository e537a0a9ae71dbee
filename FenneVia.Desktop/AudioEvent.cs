namespace FenneVia.Desktop;

/// <summary>What <see cref="AudioPlayer.Broadcast"/> reports about the current track.</summary>
public enum AudioEvent { Ready, Error, Finished, Closed, StateChanged }
