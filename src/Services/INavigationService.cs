/*
 * Navigation contract that switches to the section named by a string key.
 */
namespace MineLix.Services;

public interface INavigationService
{
    void NavigateTo(string sectionKey);
}
