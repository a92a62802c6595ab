#!/bin/bash
# Stand-in for Valve's steamcmd (a plain stand-in): does what the monitor's commands ask with a
# local folder that stands for Steam's depots ($STEAMCMD_DEPOTS, else depots/ beside this script):
#   depots/<appid>/branches/<branch>     a file holding the branch's build id
#   depots/<appid>/workshop/<itemid>/    the files of a workshop item
# +app_info_print <appid> prints the app's branches and build ids; +workshop_download_item <appid>
# <itemid> copies the item to <force_install_dir>/steamapps/workshop/content/<appid>/<itemid>
# (exit code 10 when the item does not exist). Other commands are accepted and ignored.
here=$(cd "$(dirname "$0")" && pwd)
depots=${STEAMCMD_DEPOTS:-$here/depots}
installdir=$PWD
status=0
while [ $# -gt 0 ]; do
    command=$1
    shift
    args=()
    while [ $# -gt 0 ] && [ "${1:0:1}" != "+" ]; do args+=("$1"); shift; done
    case "$command" in
        +force_install_dir) installdir=${args[0]} ;;
        +login) echo "Logging in user '${args[0]}' to Steam Public...OK" ;;
        +app_info_print)
            appid=${args[0]}
            [ -d "$depots/$appid/branches" ] || { echo "No app info for $appid"; continue; }
            printf '"%s"\n{\n\t"depots"\n\t{\n\t\t"branches"\n\t\t{\n' "$appid"
            for branch in "$depots/$appid/branches"/*; do
                printf '\t\t\t"%s"\n\t\t\t{\n\t\t\t\t"buildid"\t\t"%s"\n\t\t\t}\n' "$(basename "$branch")" "$(cat "$branch")"
            done
            printf '\t\t}\n\t}\n}\n' ;;
        +workshop_download_item)
            source="$depots/${args[0]}/workshop/${args[1]}"
            target="$installdir/steamapps/workshop/content/${args[0]}/${args[1]}"
            if [ -d "$source" ]; then
                mkdir -p "$target" && cp -r "$source/." "$target/"
                echo "Success. Downloaded item ${args[1]} to \"$target\""
            else
                echo "ERROR! Download item ${args[1]} failed (File Not Found)."
                status=10
            fi ;;
    esac
done
exit $status
