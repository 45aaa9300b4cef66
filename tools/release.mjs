// Builds the one-file installer:
//   1. dotnet publish Elteren for win-x64 (framework-dependent) into out/publish
//   2. zips that folder into ElterenSetup/payload.zip (Installer.cs reads it as an embedded resource)
//   3. builds ElterenSetup (Release); the installer lands in ElterenSetup/bin/Release/net48/
import { execFileSync } from "node:child_process";
import { rmSync, existsSync } from "node:fs";
import { dirname, join } from "node:path";
import { fileURLToPath } from "node:url";
import AdmZip from "adm-zip";

const root = join(dirname(fileURLToPath(import.meta.url)), "..");
const publishDir = join(root, "out", "publish");
const payload = join(root, "ElterenSetup", "payload.zip");

function dotnet(...args) {
  console.log("> dotnet " + args.join(" "));
  execFileSync("dotnet", args, { cwd: root, stdio: "inherit" });
}

rmSync(publishDir, { recursive: true, force: true });
dotnet("publish", "Elteren/Elteren.csproj", "-c", "Release", "-r", "win-x64", "--self-contained", "false", "-o", publishDir);

const zip = new AdmZip();
zip.addLocalFolder(publishDir);
if (existsSync(payload)) rmSync(payload);
zip.writeZip(payload);
console.log(`payload.zip: ${zip.getEntries().length} entries`);

dotnet("build", "ElterenSetup/ElterenSetup.csproj", "-c", "Release");
