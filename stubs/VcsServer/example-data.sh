#!/bin/bash
# Example data of the host stand-in (stubs/VcsServer), not part of the product.
#
# usage: example-data.sh FOLDER
#   FOLDER becomes a VCS_DATA folder: repos/{owner}/{name}.git (bare repositories with branches
#   main and develop and files in nested folders), users.json (users with passwords and tokens, and
#   a GitHub App whose private key is github-app.pem), svn-source/ (files for stubs/svn/start.sh)
#   and platform-data.json (PLATFORM_DATA: one storage per host protocol, pointing at VCS_URL,
#   default http://127.0.0.1:5090, and SVN's at SVN_URL, default http://127.0.0.1:5091/).
set -euo pipefail

if [ $# -ne 1 ]; then
    echo "usage: $0 FOLDER" >&2
    exit 2
fi

vcs_url=${VCS_URL:-http://127.0.0.1:5090}
svn_url=${SVN_URL:-http://127.0.0.1:5091/}
mkdir -p "$1"
data=$(cd "$1" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

export GIT_AUTHOR_NAME=Alice GIT_AUTHOR_EMAIL=alice@example.com GIT_COMMITTER_NAME=Alice GIT_COMMITTER_EMAIL=alice@example.com
export GIT_AUTHOR_DATE=2026-01-01T00:00:00Z GIT_COMMITTER_DATE=2026-01-01T00:00:00Z

# files FOLDER NAME: the files of a repository named NAME.
files() {
    mkdir -p "$1/src/lib" "$1/docs/guide"
    printf '# %s\n\nAn example repository.\n' "$2" > "$1/README.md"
    printf 'import { add } from "./lib/util.js";\nconsole.log("%s", add(1, 2));\n' "$2" > "$1/src/app.js"
    printf 'export function add(a, b) {\n    return a + b;\n}\n' > "$1/src/lib/util.js"
    printf 'How to use %s.\n' "$2" > "$1/docs/guide/intro.md"
}

for repository in alice/one alice/two team/three; do
    bare="$data/repos/$repository.git"
    git init --quiet --bare -b main "$bare"
    git clone --quiet "$bare" "$work/$repository" 2>/dev/null
    files "$work/$repository" "$repository"
    git -C "$work/$repository" add .
    git -C "$work/$repository" commit --quiet -m "Add $repository"
    git -C "$work/$repository" checkout --quiet -b develop
    printf 'export const feature = "%s";\n' "$repository" > "$work/$repository/src/lib/feature.js"
    git -C "$work/$repository" add .
    GIT_AUTHOR_DATE=2026-01-02T00:00:00Z GIT_COMMITTER_DATE=2026-01-02T00:00:00Z git -C "$work/$repository" commit --quiet -m "Add a feature"
    git -C "$work/$repository" push --quiet origin main develop
done

files "$data/svn-source" svn

openssl genrsa -out "$data/github-app.pem" 2048 2>/dev/null
# A PEM file as one JSON string.
pem() { awk '{ printf "%s\\n", $0 }' "$@"; }
public_key=$(openssl rsa -in "$data/github-app.pem" -pubout 2>/dev/null | pem)
private_key=$(pem "$data/github-app.pem")

cat > "$data/users.json" <<JSON
[
  { "login": "alice", "password": "alice-password", "email": "alice@example.com", "tokens": ["token-alice"] },
  { "login": "bob", "password": "bob-password", "email": "bob@example.com", "tokens": ["token-bob"] },
  { "login": "example-app[bot]", "tokens": [], "app": { "appId": "7", "installationId": "42", "publicKey": "$public_key" } }
]
JSON

# The VcsServer's ids of a repository (RepositoryStore.StableId and StableGuid), and its commits.
hash() { printf %s "$1" | sha256sum; }
id() { local h; h=$(hash "$1"); echo $(( 0x${h:6:2}${h:4:2}${h:2:2}${h:0:2} & 0x7FFFFFFF )); }
guid() { local h; h=$(hash "$1"); echo "${h:6:2}${h:4:2}${h:2:2}${h:0:2}-${h:10:2}${h:8:2}-${h:14:2}${h:12:2}-${h:16:4}-${h:20:12}"; }
commit() { git --git-dir="$data/repos/$1.git" rev-parse ${3:+--short=$3} "$2"; }
# A scan's result of a blocked file and of an allowed one.
blocked='{\"ProcessInfo\":{\"BlockedReason\":\"Infected\"}}'
allowed='{\"ProcessInfo\":{\"BlockedReason\":\"\"}}'

cat > "$data/platform-data.json" <<JSON
{
  "_comment": "Example data of the platform stand-in (PLATFORM_DATA), made by stubs/VcsServer/example-data.sh.",
  "tenantId": "tenant-1",
  "accounts": [
    { "id": "account-github", "credentials": { "CredentialsType": 0, "Domain": "$vcs_url", "Secret": { "AccessToken": "token-alice" } } },
    { "id": "account-github-app", "credentials": { "CredentialsType": 1, "Domain": "$vcs_url",
      "Secret": { "AppId": "7", "GitHubAppInstallationId": "42", "PrivateKey": "$private_key" } } },
    { "id": "account-gitlab", "credentials": { "CredentialsType": 1, "Domain": "$vcs_url/", "Secret": { "AccessToken": "token-alice" } } },
    { "id": "account-bitbucket-cloud", "credentials": { "CredentialsType": 4, "Email": "alice@example.com", "Secret": { "ApiToken": "token-alice" } } },
    { "id": "account-bitbucket-dc", "credentials": { "CredentialsType": 5, "Domain": "$vcs_url/", "Secret": { "AccessToken": "token-alice" } } },
    { "id": "account-azure-devops", "credentials": { "CredentialsType": 1, "Organization": "example", "Secret": { "AccessToken": "token-alice" } } },
    { "id": "account-gitea", "credentials": { "CredentialsType": 1, "Domain": "$vcs_url", "Secret": { "AccessToken": "token-alice" } } },
    { "id": "account-svn", "credentials": { "CredentialsType": 0, "Domain": "$svn_url", "Username": "svnuser", "Secret": { "Password": "svnpass" } } }
  ],
  "storages": [
    { "id": "storage-github", "name": "github-alice", "protocolType": "GitHub", "accountId": "account-github" },
    { "id": "storage-github-app", "name": "github-app", "protocolType": "GitHub", "accountId": "account-github-app" },
    { "id": "storage-gitlab", "name": "gitlab-alice", "protocolType": "GitLab", "accountId": "account-gitlab" },
    { "id": "storage-bitbucket-cloud", "name": "bitbucket-cloud-alice", "protocolType": "Bitbucket", "accountId": "account-bitbucket-cloud" },
    { "id": "storage-bitbucket-dc", "name": "bitbucket-dc-alice", "protocolType": "Bitbucket", "accountId": "account-bitbucket-dc" },
    { "id": "storage-azure-devops", "name": "azure-devops-example", "protocolType": "AzureDevOps", "accountId": "account-azure-devops" },
    { "id": "storage-gitea", "name": "gitea-alice", "protocolType": "Gitea", "accountId": "account-gitea" },
    { "id": "storage-svn", "name": "svn-trunk", "protocolType": "Svn", "accountId": "account-svn" }
  ],
  "scannedRepositories": [
    { "storageId": "storage-azure-devops", "repositoryId": "$(guid alice/two)", "repositoryName": "alice/two" },
    { "storageId": "storage-gitea", "repositoryId": "team/three", "repositoryName": "team/three" },
    { "storageId": "storage-gitlab", "repositoryId": "$(id alice/one)", "repositoryName": "alice/one" }
  ],
  "workflows": [
    { "id": "workflow-soft-delete-blocked", "fileRemediations": { "sourceCode": { "allowed": { "softDelete": false }, "blocked": { "softDelete": true } } } },
    { "id": "workflow-off", "fileRemediations": { "sourceCode": { "allowed": { "softDelete": false }, "blocked": { "softDelete": false } } } }
  ],
  "scans": [
    { "id": "scan-azure-devops", "files": [
      { "id": "azure-devops-blocked", "name": "feature.js", "path": "src/lib/feature.js", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "azure-devops-allowed", "name": "util.js", "path": "src/lib/util.js", "scanResult": { "coreScanResult": "$allowed" } } ] },
    { "id": "scan-gitea", "files": [
      { "id": "gitea-blocked", "name": "util.js", "path": "two/src/lib/util.js", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "gitea-allowed", "name": "README.md", "path": "two/README.md", "scanResult": { "coreScanResult": "$allowed" } } ] },
    { "id": "scan-github", "files": [
      { "id": "github-blocked", "name": "intro.md", "path": "docs/guide/intro.md", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "github-allowed", "name": "app.js", "path": "src/app.js", "scanResult": { "coreScanResult": "$allowed" } } ] },
    { "id": "scan-gitlab", "files": [
      { "id": "gitlab-f1", "name": "util.js", "path": "two-main-$(commit alice/two main)/src/lib/util.js", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "gitlab-f2", "name": "README.md", "path": "two-main-$(commit alice/two main)/README.md", "scanResult": { "coreScanResult": "$allowed" } },
      { "id": "gitlab-f3", "name": "app.js", "path": "two-main-$(commit alice/two main)/src/app.js" } ] },
    { "id": "scan-gitlab-archive", "files": [
      { "id": "gitlab-f4", "name": "$(id alice/two)_develop.tar.gz", "path": "/", "scanResult": { "coreScanResult": "$blocked" },
        "productRecordMetadata": { "repoNativeId": "$(id alice/two)", "recordRevisionId": "develop" } } ] },
    { "id": "scan-bitbucket-cloud", "files": [
      { "id": "bitbucket-cloud-app", "name": "app.js", "path": "alice-one-$(commit alice/one main 12)/src/app.js", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "bitbucket-cloud-util", "name": "util.js", "path": "alice-one-$(commit alice/one main 12)/src/lib/util.js", "scanResult": { "coreScanResult": "$allowed" } } ] },
    { "id": "scan-bitbucket-dc", "files": [
      { "id": "bitbucket-dc-app", "name": "app.js", "path": "src/app.js", "scanResult": { "coreScanResult": "$blocked" } },
      { "id": "bitbucket-dc-util", "name": "util.js", "path": "src/lib/util.js", "scanResult": { "coreScanResult": "$allowed" } } ] },
    { "id": "scan-bitbucket-cloud-archive", "files": [ { "id": "bitbucket-cloud-archive", "name": "team_three_main.zip", "path": "/",
        "productRecordMetadata": { "repoNativeId": "$(printf team/three | base64)", "recordRevisionId": "main" } } ] },
    { "id": "scan-bitbucket-dc-archive", "files": [ { "id": "bitbucket-dc-archive", "name": "projects_TEAM_three_develop.zip", "path": "/",
        "productRecordMetadata": { "repoNativeId": "$(printf projects/TEAM/three | base64)", "recordRevisionId": "develop" } } ] }
  ],
  "detailedScanResults": [
    { "repoNativeId": "$(id alice/two)", "recordRevisionId": "develop", "filesInArchive": [
      { "dataId": "gitlab-d1", "displayName": "two-develop-$(commit alice/two develop)/src/lib/feature.js", "processInfo": { "blockedReason": "Infected" } },
      { "dataId": "gitlab-d2", "displayName": "two-develop-$(commit alice/two develop)/src/app.js" } ] },
    { "repoNativeId": "$(printf team/three | base64)", "recordRevisionId": "main", "filesInArchive": [
      { "dataId": "bitbucket-cloud-archive-readme", "displayName": "team-three-$(commit team/three main 12)/README.md", "processInfo": { "blockedReason": "Infected" } },
      { "dataId": "bitbucket-cloud-archive-app", "displayName": "team-three-$(commit team/three main 12)/src/app.js", "processInfo": { "blockedReason": "" } } ] },
    { "repoNativeId": "$(printf projects/TEAM/three | base64)", "recordRevisionId": "develop", "filesInArchive": [
      { "dataId": "bitbucket-dc-archive-readme", "displayName": "README.md", "processInfo": { "blockedReason": "Infected" } },
      { "dataId": "bitbucket-dc-archive-feature", "displayName": "src/lib/feature.js", "processInfo": { "blockedReason": "" } } ] }
  ]
}
JSON

echo "VCS_DATA=$data"
echo "PLATFORM_DATA=$data/platform-data.json"
