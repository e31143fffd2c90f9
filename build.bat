@echo off
rem On Windows: packs the folder of the real ArcaneMP client (the argument) into client.zip, then publishes the launcher.
if "%~1"=="" (echo Uso: build.bat ^<cartella del client ArcaneMP^> & exit /b 1)
set "client=%~f1"
cd /d "%~dp0"
powershell -NoProfile -Command "Compress-Archive -Path '%client%\*' -DestinationPath src\client\TalteTia\client.zip -Force" || exit /b 1
dotnet publish src\client\TalteTia -c Release -f net8.0-windows
