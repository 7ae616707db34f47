# Stand-in upgrade script served by the stand-in Parent; signed with the stand-in's own key, not the maker's.
param([string]$ParentUrl)
Write-Output "Stand-in upgrade instructions from $ParentUrl: nothing to install."
