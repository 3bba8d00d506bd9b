/*
 * Film kinds a printer may report, with eNO_FILM as zero for no film.
 */
namespace Workbench.Core.Printers
{
    public enum FilmTypes
    {
        eNO_FILM = 0,
        eStandardFilm = 1,
        eHoloFilm = 2,
        eHighDurableFilm = 3
    }
}
