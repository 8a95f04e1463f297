#!/usr/bin/env bash
# Lays out the Workbook Monitor with its stand-ins and starts it:
#   ROOT/workbookmonitor/        the exe, its DLLs (System.Speech.dll is the stand-in) and config/
#   ROOT/excel/EXCEL.EXE         the Excel stand-in (stubs/excel)
#   ROOT/workbooks/Book1.xlsx    the shipped schedule's workbook (an empty file)
# registers the add-in with Excel (OPEN value under HKCU Software\Microsoft\Office\16.0\Excel\Options,
# in Mono's registry) as the add-in's install does, then runs:
#   mono ROOT/workbookmonitor/WorkbookMonitor.exe -workbook-dir=ROOT/workbooks -excel-app-path=ROOT/excel/EXCEL.EXE [args...]
# An existing layout is left as it is. Usage: ./workbookmonitor.sh ROOT [-key=value ...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${1:?usage: $0 ROOT [args...]}"); shift
out="$here/002_DraleLioUtils/WorkbookMonitor/bin/Release/net48"
[ -f "$out/WorkbookMonitor.exe" ] || dotnet build "$here/002_DraleLioUtils/WorkbookMonitor/WorkbookMonitor.csproj" -c Release -v q
if [ ! -e "$root/workbookmonitor" ]; then
  mkdir -p "$root/workbookmonitor" "$root/excel" "$root/workbooks"
  cp -r "$out"/. "$root/workbookmonitor"/
  cp "$here/stubs/excel/EXCEL.EXE" "$root/excel/"
  touch "$root/workbooks/Book1.xlsx"
fi
options="$HOME/.mono/registry/CurrentUser/software/microsoft/office/16.0/excel/options"
if [ ! -e "$options/values.xml" ]; then
  mkdir -p "$options"
  printf '<values>\n<value name="OPEN" type="string">/R &quot;TelneTec.xll&quot;</value>\n</values>\n' > "$options/values.xml"
fi
exec mono "$root/workbookmonitor/WorkbookMonitor.exe" -workbook-dir="$root/workbooks" -excel-app-path="$root/excel/EXCEL.EXE" "$@"
